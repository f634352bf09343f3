using System;

namespace ScDoctor;

/// <summary>
/// Папка кэша шейдеров игры.
/// </summary>
internal sealed record ShaderCache(
    string Path,
    string FolderName,
    string BuildTag,
    string Hash,
    long Bytes,
    int Files,
    DateTime LastWrite,
    bool Stale,
    bool IsLink,
    DateTime PipelineWrite = default);

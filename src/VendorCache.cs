using System;

namespace ScDoctor;

/// <summary>
/// Кэш шейдеров драйвера видеокарты.
/// </summary>
internal sealed record VendorCache(
    string Vendor,
    string Path,
    long Bytes,
    int Files,
    DateTime? LastWrite);

/*
 * Four log severity levels, declared in ascending order of severity.
 */
namespace ScDoctor;

internal enum LogLevel { Debug, Info, Warn, Error }

// Ordered from least to most severe: LogInit drops messages below its minimum level.
public enum LogLevel
{
    Info,
    Warn,
    Error
}

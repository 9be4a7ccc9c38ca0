namespace CalleVia.Accounts;

public static class FeedbackRules
{
    /// <summary>
    /// These kind values are sent as data, so renaming them changes what is stored.
    /// </summary>
    public const string KindError = "erro";
    public const string KindIdea = "ideia";
    public const int MaximumTextCharacters = 4000;
    public const int MaximumContextCharacters = 2000;

    public const int MaximumLogCharacters = 60_000;
    public const int MaximumPhotos = 4;

    /// 3 MiB.
    public const int MaximumPhotoBytes = 3 * 1024 * 1024;
    /// <summary>
    /// Longest side in pixels; the byte limit above applies separately.
    /// </summary>
    public const int PhotoMaximumPixels = 1920;

    /// <summary>
    /// Reports allowed per day for one sender.
    /// </summary>
    public const int DailyLimit = 10;
}

/// Headers a device attaches to account requests, so reports and feedback can name the
/// machine without a login of their own.
public static class DeviceHeaders
{
    public const string Id = "X-CalleVia-Device";
    public const string Name = "X-CalleVia-Device-Name";
    public const string Version = "X-CalleVia-Version";
}

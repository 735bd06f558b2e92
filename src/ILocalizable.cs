/// <summary>
/// A component whose texts come from LocalizationManager. It registers itself with
/// LocalizationManager, which calls UpdateText on every active one when the language changes.
/// </summary>
public interface ILocalizable
{
    void UpdateText();
}

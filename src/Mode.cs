// The match mode picked in the lobby, kept in PlayerPrefs "SelectedMode" as a number.
public enum Mode
{
    Crypto,
    Free,
    Agent
}

/// <summary>
/// Shape of a JSON object holding one Version string field.
/// </summary>
public class GameData
{
    public string Version;
}

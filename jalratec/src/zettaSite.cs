/// <summary>
/// Pairs a station name with the id used for polling.
/// </summary>
public class zettaSite
{
    public string name;
    public int id;
    public zettaSite(string name, int id)
    {
        this.name = name;
        this.id = id;
    }
}

/*
 * Plain server record with name, URL and type defaulting to "Live".
 */
namespace MT4Platform.Mobile.ViewModels;

public class ServerEntry
{
    public string Name { get; set; } = "";
    public string Url  { get; set; } = "";
    public string Type { get; set; } = "Live";
}

namespace IxtaVex.Models;

/// <summary>
/// A choice in a list: the name is shown, the value is what the view model reads.
/// </summary>
public record SelectionItem<T>(string Name, T Value)
{
    public override string ToString() => Name;
}

/*
 * Response bodies that wrap a list with its count, a single item, or nothing at all.
 */
namespace JalneTec.RalriTia.WebModel;

/// <summary>A list and how many items it holds.</summary>
public class ListResponse
{
    public ListResponse(IEnumerable<object> items, int count)
    {
        Items = items;
        Count = count;
    }

    public IEnumerable<object> Items { get; }
    public int Count { get; }
}

public class ItemResponse
{
    public ItemResponse(object item)
    {
        Item = item;
    }

    public object Item { get; }
}

public class EmptyResponse
{
}

namespace Overtime.Logic;

/// <summary>A perfect review row written about one customer, drawn only once the save has had them in.</summary>
public sealed class NamedReview
{
    public NamedReview(int row, string dialogueId)
    {
        Row = row;
        DialogueId = dialogueId;
    }

    public int Row { get; }
    public string DialogueId { get; }
}

/*
 * Checks whether the game's id tables are long enough for the dialogue and photo ids Overtime
 * stamps on customers. Measure reads the current lengths from the live report and transaction
 * singletons on every call. SelfCheck logs those lengths against the highest stamped ids, and Fits
 * answers for a single customer. Both keep static state, so repeated calls do not repeat the same
 * log lines.
 */
using Overtime.Logic;

namespace Overtime.Features.Content.Customers;

internal static class IdTableCheck
{
    private static string? _lastSummary;

    private static readonly ModuleLog Log = Overtime.Core.Log.For("Customers");

    /// <summary>
    /// A table whose owner or array is missing is measured as -1, and only the report's faces table
    /// is marked as one that grows.
    /// </summary>
    public static IReadOnlyList<IdTable> Measure()
    {
        var report = EndOfDayReport.Instance;
        var writer = TransactionManager.Instance;
        var dialogue = report == null ? null : report.npcIcons;
        var photos = writer == null ? null : writer.idPhotos;
        var signatures = writer == null ? null : writer.signatures;

        return new[]
        {
            new IdTable("the report's faces", IdKind.Dialogue,
                dialogue != null ? dialogue.Length : -1, grows: true),
            new IdTable("the card photos", IdKind.Photo, photos != null ? photos.Length : -1),
            new IdTable("the card signatures", IdKind.Photo, signatures != null ? signatures.Length : -1),
        };
    }

    /// <summary>Logs the tables once, and whatever cannot hold what Overtime stamps.</summary>
    public static void SelfCheck()
    {
        var measured = Measure();
        var highestDialogue = StampableIds.HighestDialogueId;
        var highestPhoto = StampableIds.HighestPhotoId;
        // tooShort holds the measured tables that IdTables.Short finds unable to take
        // highestDialogue or highestPhoto.
        var tooShort = IdTables.Short(measured, highestDialogue, highestPhoto);
        var summary = string.Join(", ", measured)
            + "; highest id " + highestDialogue
            + ", highest card " + highestPhoto;

        // An unchanged summary would only repeat the same lines.
        if (summary == _lastSummary) return;
        // The summary is stored before anything is logged, so a later call with the same summary
        // logs nothing, whether the tables fitted or not.
        _lastSummary = summary;

        if (tooShort.Count == 0)
        {
            Log.Verbose("id tables: " + summary + ", all fit");
            return;
        }

        foreach (var table in tooShort)
            Log.Error($"{table} cannot hold every id Overtime stamps ({summary}), so a customer whose id lands past it comes in as the body they ride");
    }

    /// <summary>
    /// A null spec counts as fitting; otherwise its photo id comes from DonorPortraits.
    /// </summary>
    public static bool Fits(CustomerSpec? spec)
        => spec == null || Fits(spec.DialogueId, DonorPortraits.For(spec));

    /// <summary>Dialogue ids already reported as not fitting, so each is logged once.</summary>
    private static readonly HashSet<string> Refused = new(StringComparer.Ordinal);

    public static bool Fits(string? dialogueId, int photoId)
    {
        var reason = IdTables.Refusal(dialogueId, photoId, Measure());
        if (reason == null) return true;
        // A null dialogue id is keyed as the empty string, so every null id shares one logged
        // error, while false is still returned on each call.
        if (Refused.Add(dialogueId ?? string.Empty))
            Log.Error($"{reason}, so that customer comes in as the body they ride");
        return false;
    }
}

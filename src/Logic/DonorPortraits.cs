using System.Linq;

namespace Overtime.Logic;

/// <summary>
/// Photo ids for donor speakers whose records have no face of their own.
/// </summary>
public static class DonorPortraits
{
    /// <summary>
    /// Several donors share a face, for example "83" and "81" both give 38. Keys are donor dialogue
    /// ids, compared ordinally.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, int> ByDonor
        = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal)
        {
            ["115"] = 61,
            ["87"] = 41,
            ["99"] = 51,
            ["101"] = 53,
            ["159"] = 84,
            ["168"] = 90,

            ["9"] = 7,
            ["38"] = 22,
            ["47"] = 24,
            ["51"] = 27,
            ["59"] = 29,
            ["66"] = 31,
            ["70"] = 32,
            ["83"] = 38,
            ["122"] = 66,

            ["61"] = 30,
            ["157"] = 82,
            ["163"] = 89,
            ["169"] = 91,
            ["172"] = 93,
            ["174"] = 94,
            ["176"] = 95,
            ["177"] = 96,
            ["181"] = 100,
            ["191"] = 110,
            ["192"] = 111,
            ["204"] = 103,
            ["81"] = 38,
            ["161"] = 86,
            ["29"] = 18,
            ["37"] = 22,
            ["106"] = 58,
            ["21"] = 14,
            ["78"] = 36,
            ["121"] = 65,
            ["205"] = 111,
            ["178"] = 97,
            ["25"] = 16,
            ["69"] = 32,
            ["46"] = 24,
            ["198"] = 110,
            ["152"] = 17,
            ["182"] = 101,
            ["180"] = 99,
            ["67"] = 31,
            ["15"] = 10,
            ["183"] = 102,

        };

    /// <summary>
    /// Every donor whose faceless record is fixed here. Read-only: nothing may add to this from outside the file.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyDictionary<string, int> Donors => ByDonor;

    /// <summary>Returns -1 when no face applies: no spec, or no donor face is modelled.</summary>
    public static int For(CustomerSpec? spec)
    {
        if (spec is null) return -1;
        // A spec's own card art always wins over the donor table.
        if (spec.HasCardArt) return spec.PhotoId;
        return spec.IsNewFace && ByDonor.TryGetValue(spec.DonorDialogueId, out var face) ? face : -1;
    }

    /// <summary>
    /// Every new face by database name, across all speakers. The first spec for a database name wins.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyDictionary<string, int> ForRecords()
    {
        var faces = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);
        foreach (var spec in CustomerRoster.All.Concat(SetPieceContent.Speakers()).Concat(DoorContent.Speakers()))
        {
            if (!spec.IsNewFace) continue;
            var face = For(spec);
            // The roster comes first, then set pieces, then door speakers. An earlier spec keeps
            // its database name even when a later one has another face.
            if (face != -1 && !faces.ContainsKey(spec.DatabaseName)) faces[spec.DatabaseName] = face;
        }
        return faces;
    }
}

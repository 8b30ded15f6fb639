using System;
using System.Collections.Generic;
using System.Text;

namespace Overtime.Logic;

/// <summary>
/// Tonight's custom dialogue and phone calls.
/// </summary>
public sealed class EchoPlan
{
    public EchoPlan(int night, IReadOnlyList<Echo> echoes, string why)
    {
        Night = night;
        // A null list becomes empty, so the channel lookups and Describe can iterate it safely.
        Echoes = echoes ?? Array.Empty<Echo>();
        Why = why;
    }

    public int Night { get; }
    public IReadOnlyList<Echo> Echoes { get; }

    /// <summary>
    /// Set when the plan declines to be what the night code asked for.
    /// </summary>
    public string? Why { get; }

    /// <summary>
    /// Only the first echo in list order is returned for a channel; later echoes on the same
    /// channel are not reached.
    /// </summary>
    public Echo? Customer => Find(EchoChannel.Customer);
    public Echo? Call => Find(EchoChannel.Call);
    public Echo? Review => Find(EchoChannel.Review);

    /// <summary>
    /// This sums over every echo, whatever its channel.
    /// </summary>
    public int FewerCustomers
    {
        get
        {
            int total = 0;
            foreach (Echo e in Echoes)
                total += e.FewerCustomers;
            return total;
        }
    }

    private Echo? Find(EchoChannel channel)
    {
        foreach (Echo e in Echoes)
            if ((e.Channels & channel) != 0)
                return e;
        return null;
    }

    /// <summary>A line for the shift log: what was planned, and where it came from.</summary>
    public string Describe()
    {
        var sb = new StringBuilder("night ").Append(Night).Append(": ");
        // When Why is set, the echoes are not listed, even if there are some.
        if (Why != null)
            return sb.Append(Why).ToString();
        if (Echoes.Count == 0)
            return sb.Append("nothing owed tonight").ToString();
        for (int i = 0; i < Echoes.Count; i++)
        {
            sb.Append(i == 0 ? string.Empty : "; ").Append(Echoes[i].Id)
                .Append(" (from night ").Append(Echoes[i].CauseNight).Append(')');
        }
        return sb.ToString();
    }
}

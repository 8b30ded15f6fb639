namespace Overtime.Logic;

using System;
using System.Collections.Generic;

/// <summary>The pure definition of one customer candidate: its dialogue, its donor body, its photo and its person.</summary>
public sealed class CustomerSpec
{
	public const int LensNight = 9;

	public CustomerSpec(string dialogueId, string donorDialogueId, int photoId, string person)
	{
		DialogueId = dialogueId;
		DonorDialogueId = donorDialogueId;
		PhotoId = photoId;
		Person = person;
		// DatabaseName always starts out equal to Person.
		DatabaseName = person;
	}

	public string DatabaseName { get; }

	/// <summary>The nights this customer is limited to; empty for every night.</summary>
	public IReadOnlyList<int> Nights { get; private set; } = Array.Empty<int>();

	/// <summary>Dialogues that have to come before this one.</summary>
	public IReadOnlyList<string> AfterIds { get; private set; } = Array.Empty<string>();

	/// <summary>The dialogue id this candidate plays.</summary>
	public string DialogueId { get; }

	/// <summary>The dialogue whose body this candidate borrows.</summary>
	public string DonorDialogueId { get; }

	/// <summary>The photo shown for this candidate.</summary>
	public int PhotoId { get; }

	/// <summary>The person this candidate is.</summary>
	public string Person { get; }

	/// <summary>Whether the dialogue is a copy of another.</summary>
	public bool IsCopy =>
		Array.IndexOf(CustomerRoster.Copies, DialogueId) >= 0
		|| GeneratedCast.IsCopy(DialogueId)
		|| ConsequenceContent.IsShippedCopy(DialogueId)
		|| SetPieceContent.IsCopy(DialogueId)
		|| DoorContent.IsCopy(DialogueId);

	/// <summary>Whether the photo has card art of its own.</summary>
	public bool HasCardArt => PhotoId >= 0 && PhotoId <= 114;

	/// <summary>A photo beyond the game's own card art.</summary>
	public bool IsNewFace => PhotoId > 114;

	/// <summary>Runtime only.</summary>
	public int FromNight { get; private set; }

	/// <summary>Runtime only.</summary>
	public int LastNight { get; private set; }

	/// <summary>
	/// An arc is a spec limited to certain nights or bound to dialogues that must come first.
	/// </summary>
	public bool IsArc => Nights.Count > 0 || AfterIds.Count > 0;

	/// <summary>New faces weigh three times as much in the draw.</summary>
	public int Weight => IsNewFace ? 3 : 1;

	/// <summary>
	/// Builder-style setters change this same instance and return it, so shared specs see the
	/// change too.
	/// </summary>
	public CustomerSpec From(int night)
	{
		FromNight = night;
		return this;
	}

	public CustomerSpec Until(int night)
	{
		LastNight = night;
		return this;
	}

	public CustomerSpec On(params int[] nights)
	{
		// A null array becomes empty, so Nights never holds null and IsArc stays safe.
		Nights = nights ?? Array.Empty<int>();
		return this;
	}

	public CustomerSpec After(params string[] ids)
	{
		AfterIds = ids ?? Array.Empty<string>();
		return this;
	}

	public override string ToString() => DialogueId + " (" + Person + ", on " + DonorDialogueId + ")";
}

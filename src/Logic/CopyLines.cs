/*
 * Holds only static data: reply and report templates with brace placeholders such as {Y}, {DATE},
 * {aJ}, {D} and {W}, and no method that fills them. Tables keyed by Register give each register
 * its own pool of replies about dates, jobs and denials, and Neighbours links registers to one
 * another. Tables keyed by string hold entries for named residents, keyed as "Name|description"
 * for details or by name alone for job and year lines. Those string keys compare ordinally, so a
 * lookup must match case, spacing and any "#" suffix exactly. The report arrays set what was said
 * ({W}) against the record ({R}, {DB} or {F}).
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Overtime.Logic;

/// <summary>
/// What a resident says back, all of it to one table.
/// </summary>
public static class CopyLines
{
    /// <summary>
    /// Maps each listed Register to an array of other registers, and Broken maps to an empty array,
    /// so any reader must handle zero entries. The links are not all mutual: Formal and Elderly
    /// each list Casual, but Casual lists only Young and Blunt. The field is readonly but the
    /// Dictionary is not, so entries can still be added or replaced at run time, because only the
    /// reference is fixed. A Register value with no entry here makes the indexer throw
    /// KeyNotFoundException, while TryGetValue returns false for it.
    /// </summary>
    public static readonly Dictionary<Register, Register[]> Neighbours = new()
    {
        [Register.Casual] = [Register.Young, Register.Blunt],
        [Register.Blunt] = [Register.Casual],
        [Register.Formal] = [Register.Elderly, Register.Casual],
        [Register.Elderly] = [Register.Formal, Register.Casual],
        [Register.Nervous] = [Register.Casual],
        [Register.Flirty] = [Register.Casual],
        [Register.Young] = [Register.Casual],
        [Register.Friendly] = [Register.Casual],
        [Register.Broken] = [],
    };
    /// <summary>Said when asked for a date, as the date the copy carries.</summary>
    public static readonly Dictionary<Register, string[]> Years = new()
    {
        [Register.Casual] = ["{DATE}, {Y}{A}.", "{Y}. {DATE}.", "Born {DATE}, {Y}. Why?", "{DATE}. {Y}, if you need the year too.", "Yeah, {DATE}, {Y}."],
        [Register.Blunt] = ["{Y}. Happy?", "{DATE}, {Y}. Next question.", "Born in {Y}{A}. Now ring me up.", "{DATE}, {Y}. It's right there on your screen."],
        [Register.Formal] = ["{DATE}, {Y}.", "I was born on {DATE}, {Y}.", "{DATE}, {Y}. The record should say the same."],
        [Register.Elderly] = ["Oh, {DATE}, {Y}{A}. A long time ago now.", "{DATE}. {Y}, if you can believe it.", "That'd be {DATE}, {Y}{A}."],
        [Register.Nervous] = ["Um... {DATE}... {Y}.", "{DATE}, {Y}. I think that's what it says..."],
        [Register.Flirty] = ["{Y}{A}. Don't go doing the math.", "{DATE}, {Y}. You can send flowers."],
        [Register.Young] = ["Uh, {DATE}, {Y}? Yeah.", "{Y}{A}. {DATE}."],
        [Register.Friendly] = ["{DATE}, {Y}! Write it down{A}!", "{Y}! {DATE}, every year!"],
        [Register.Broken] = ["I born {Y}{A}. {DATE}.", "{DATE}, {Y}. Yes."],
    };
    /// <summary>Said when asked what they do for a living, the job as the job the copy carries.</summary>
    public static readonly Dictionary<Register, string[]> Jobs = new()
    {
        [Register.Casual] = ["{Jc}{A}. Pays the bills.", "I'm {aJ}. Why, what's it say?", "{Jc}. Going on six years now.", "I work as {aJ}. Nothing exciting.", "Yeah, {aJ}. Long hours, you know how it is.", "{Jc}. It's a living."],
        [Register.Blunt] = ["{Jc}. What's it to you?", "I'm {aJ}{A}. Hurry up.", "{Jc}. Next question.", "I'm {aJ}. Got a problem with that?", "{Jc}. Can we move this along?"],
        [Register.Formal] = ["I work as {aJ}.", "I am employed as {aJ}.", "{Jc}, by profession.", "I'm {aJ}. I should have thought that was obvious."],
        [Register.Elderly] = ["Oh, I'm {aJ}{A}. Have been for years.", "{Jc}{A}. Still at it, at my age.", "I've been {aJ} most of my life{A}."],
        [Register.Nervous] = ["I'm... {aJ}. Yes.", "{Jc}? Yeah. {Jc}. That's me.", "Um, {aJ}. Sorry, is that... okay?"],
        [Register.Flirty] = ["{Jc}{A}. Surprised?", "I'm {aJ}. Can't you tell?", "{Jc}. You'd be amazed what I can do with my hands."],
        [Register.Young] = ["{Jc}{A}. It's whatever.", "I'm {aJ} now. Kinda.", "{Jc}. Don't laugh."],
        [Register.Friendly] = ["{Jc}! Best job in town{A}!", "I'm {aJ}! Love every minute of it!", "{Jc}{A}! Somebody's gotta do it, right?"],
        [Register.Broken] = ["I am {J}{A}. Is good job.", "{Jc}, yes. This is my work.", "My job is {J}. Yes."],
    };
    /// <summary>Said when asked about a Feature: "<c>No — {D}.</c>". "{E}"/"{e}" is what was asked about.</summary>
    public static readonly Dictionary<Register, string[]> Denials = new()
    {
        [Register.Casual] = ["{E}? Nah{A}. {D}.", "{E}? No. {D}.", "{D}. Where'd you get that?", "{D}. Somebody got their wires crossed.", "Huh? {D}.", "{E}? {D}. You've got the wrong person.", "No{A}. {D}.", "{D}. Must be somebody else's file.", "{E}? That's news to me. {D}.", "{D}. Who told you that?", "Uh, no. {D}.", "{E}? Not really. {D}.", "{D}. Weird thing to write down about somebody.", "{E}? Where are you getting this? {D}.", "{D}, so I don't know what that's about.", "Me? No. {D}.", "{E}? Pfft. {D}.", "Nope{A}. {D}.", "{E}? No way. {D}.", "That's not right. {D}.", "{E}? Since when? {D}.", "Hm? No, {d}.", "{E}? Can't be me. {D}.", "Are you sure you've got the right person? {D}.", "{D}. No idea why it says that."],
        [Register.Blunt] = ["{D}{A}. Move on.", "{E}? {D}. Next.", "No. {D}. Happy?", "{D}{A}. Ring me up.", "{E}? Who wrote that? {D}.", "{D}. Your computer's wrong.", "@{E}? Get your eyes checked. {D}.", "{D}. Now hurry up.", "Wrong. {D}.", "{E}? {D}. Anything else?", "{D}. Can I go now?", "{D}{A}. Now do your job.", "Not true. {D}.", "{D}. Write that down."],
        [Register.Formal] = ["That is incorrect. {D}.", "{E}? Certainly not. {D}.", "{D}. The record is mistaken.", "I'm afraid not. {D}.", "{D}. I would ask that it be corrected.", "No. {D}, as it happens.", "{E}? No, that isn't so. {D}.", "{D}. I can't imagine where that came from."],
        [Register.Elderly] = ["Oh, {e}? No{A}. {D}.", "{E}? Goodness, no. {D}.", "No, no{A}. {D}.", "{D}{A}. I ought to know.", "{E}? Oh, I don't think so. {D}."],
        [Register.Nervous] = ["Oh... {e}? Um, no. {D}.", "No... {d}. Sorry.", "{E}? I... no. {D}.", "Um... no? {D}. I think.", "{D}... Is that bad?"],
        [Register.Flirty] = ["{E}? Oh no{A}. {D}.", "@{D}. Look closer if you don't believe me.", "{E}{A}? Hardly. {D}.", "@No. {D}. You're welcome to check.", "{D}. Somebody's been telling stories about me.", "{E}? Is that what they say about me? {D}."],
        [Register.Young] = ["Dude, what? {D}.", "{D}. That's so random.", "{E}? {D}, obviously.", "{E}? Nah, not me. {D}.", "Ha, no. {D}.", "{E}? Pfft, no{A}. {D}."],
        [Register.Friendly] = ["{E}? Nope! {D}!", "Ha! {D}{A}!", "{E}? Not me{A}! {D}!", "Oh, no no. {D}!", "{E}? You've got me mixed up with someone! {D}!", "No sir! {D}!", "{E}? Ha, no! {D}, honest!"],
        [Register.Broken] = ["{E}? No{A}. {D}.", "No, no. {D}.", "{E}? Not me. {D}."],
    };
    /// <summary>Said when asked about a written line: a Feature the record is specific about, the words the dialogue box gets.</summary>
    public static readonly Dictionary<string, Denial> Features = new(StringComparer.Ordinal)
    {
        ["Roger Conroy|moustache"] = new("A moustache", "Never grown a moustache in my life", Fact.Seen),
        ["Roger Conroy|generally dirty attire"] = new("Dirty", "Washed this shirt yesterday", Fact.Seen),
        ["Bonnie McCree|bald"] = new("Bald", "My hair's just pinned up under here", Fact.Seen),
        ["Bonnie McCree|sometimes wears glasses"] = new("Glasses", "My eyes have always been fine", Fact.Seen),
        ["Judith Calhoun|always spends exactly $12"] = new("Twelve dollars", "I just spend whatever it comes to", Fact.Habit),
        ["Judith Calhoun|lonely widow"] = new("A widow", "Harold's waiting out in the car", Fact.Kin),
        ["Esteban Morales|very short"] = new("Short", "Back home I was one of the tall ones", Fact.Seen),
        ["Ricky Lawson|one lazy eye"] = new("A lazy eye", "Both my eyes look straight ahead", Fact.Seen),
        ["Ricky Lawson|usually buys exactly 2 packs of cookies"] = new("Cookies", "I don't even like cookies", Fact.Habit),
        ["Marjorie Cole|cusses often"] = new("Cussing", "I never cuss", Fact.Habit),
        ["Marjorie Cole|only walks with a cane"] = new("A cane", "I get around fine without a cane", Fact.Seen),
        ["Diana Volkov|wears silver hooped earrings"] = new("Earrings", "I never wear earrings", Fact.Seen),
        ["Diana Volkov|fading rose tattoo on right thigh"] = new("A tattoo", "There isn't a mark on me, anywhere", Fact.Seen),
        ["Karen Whitfield|wears gold jewelry"] = new("Gold", "I don't wear jewelry to work", Fact.Seen),
        ["Lena Rowe|pale complexion"] = new("Pale", "I get a lot of sun, actually", Fact.Seen),
        ["Lena Rowe|often has paint stains on her clothing"] = new("Paint", "I keep my clothes really clean", Fact.Seen),
        ["Martha Collins|very short hair"] = new("Short hair", "I've been growing my hair out for months", Fact.Seen),
        ["Martha Collins|mother of two"] = new("Two kids", "It's just me and my boy, Leo", Fact.Kin),
        ["Linda Carver|heterochromia"] = new("Different eyes", "My eyes are both brown", Fact.Seen),
        ["Linda Carver|red eye tattoo on her left hand"] = new("A tattoo", "I've never had a tattoo done", Fact.Seen),
        ["Anita Varma|often has bags under eyes"] = new("Bags", "I sleep a full eight hours", Fact.Seen),
        ["Anita Varma|hair dyed dark red"] = new("Dyed", "This is my natural colour", Fact.Seen),
        ["Daniel Flores|always smiling"] = new("Smiling", "I'm not really a smiler", Fact.Seen),
        ["Daniel Flores|blind in left eye"] = new("My left eye", "Both eyes work great", Fact.Seen),
        ["Beth Callahan|scar on her left cheek"] = new("A scar", "My face is fine", Fact.Seen),
        ["Amelia Kramer|fading heart tattoo on neck"] = new("My tattoo", "I've never had a tattoo", Fact.Seen),
        ["Doug Kramer|wears thick glasses"] = new("Glasses", "Twenty-twenty, both eyes", Fact.Seen),
        ["Doug Kramer|missing his right hand"] = new("My hand", "Got both hands right here", Fact.Seen),
        ["Derrick Vaughn|jogs everywhere"] = new("Jogging", "I take the bus most places", Fact.Habit),
        ["Derrick Vaughn|always wears his orange jacket, shown in id photo"] = new("The jacket", "I've got a whole closet of jackets", Fact.Seen),
        ["Harold Brant|always wears long sleeves"] = new("Long sleeves", "Short sleeves, most days", Fact.Seen),
        ["Harold Brant|neatly trimmed beard"] = new("A beard", "Never kept a beard", Fact.Seen),
        ["Isaac Warren|wears a cross necklace"] = new("A cross", "I don't wear anything round my neck", Fact.Seen),
        ["Isaac Warren|cervical dystonia"] = new("My neck", "My neck's as straight as anybody's", Fact.Seen),
        ["Travis Dunn|strong stench"] = new("A smell", "I showered this morning", Fact.Habit),
        ["Travis Dunn|complete loser"] = new("A loser", "I'm doing pretty good for myself, actually", Fact.Habit),
        ["Natasha Lin|often in makeup"] = new("Makeup", "I never wear makeup", Fact.Seen),
        ["Barry Aoki|often has dirt under fingernails"] = new("Dirt", "My hands are clean", Fact.Seen),
        ["Barry Aoki|short"] = new("Short", "I'm six foot", Fact.Seen),
        ["Pan Yu|callused hands"] = new("Hands", "My hands soft. Very soft", Fact.Seen),
        ["Dmitri Volkov|large birthmark on right side of face"] = new("Birthmark", "My face have no mark", Fact.Seen),
        ["Dmitri Volkov|tall"] = new("Tall", "I am small man", Fact.Seen),
        ["Darla Groves|vitiligo"] = new("Vitiligo", "My skin's always been one colour", Fact.Seen),
        ["Ray Rowland|balding"] = new("Balding", "I've got a full head of hair", Fact.Seen),
        ["Mia Cannon|large tattoo on neck to left arm"] = new("Tattoos", "I don't have any ink", Fact.Seen),
        ["Elena Park|heavy facial acne"] = new("Acne", "My skin's clear", Fact.Seen),
        ["Lisa Cannon|often keeps her hair tied up"] = new("My hair", "I always wear my hair down", Fact.Seen),
        ["Lisa Cannon|always wears her blue necklace"] = new("A necklace", "I don't own a necklace", Fact.Seen),
        ["Evan Walker|often in formal attire"] = new("Formal", "I'm a sweatpants guy", Fact.Seen),
        ["Amiah Gutierrez|very short hair"] = new("Short hair", "My hair's down past my shoulders", Fact.Seen),
        ["Tyler Brackett|often has red eyes"] = new("Red eyes", "My eyes are totally clear", Fact.Seen),
        ["Bartholomew Kessler|slight acne"] = new("Acne", "My complexion is entirely clear", Fact.Seen),
        ["Bartholomew Kessler|forward head posture"] = new("Posture", "My posture is textbook", Fact.Seen),
        ["Morris Seagrave|muscular build"] = new("Muscle", "Never lifted a thing in my life", Fact.Seen),
        ["Morris Seagrave|bullet graze scar on left ear"] = new("My ear", "Never been shot at", Fact.Seen),
        ["Louisa Mari|right leg shorter than left leg"] = new("My legs", "My legs are the same length", Fact.Seen),
        ["Dilbert Hickman|overweight"] = new("Overweight", "I'm trim as a whip", Fact.Seen),
        ["Aaliyah Johnson|curly black hair"] = new("Curly", "My hair's dead straight", Fact.Seen),
        ["Keith Hargreaves|greying hair"] = new("Grey", "Not a grey hair on my head", Fact.Seen),
        ["Andal Khan|needs glasses"] = new("Glasses", "I've got perfect eyesight", Fact.Seen),
        ["Rolf Bush|requires mobility scooter"] = new("The scooter", "I can walk perfectly well", Fact.Seen),
        ["Hao Chen|small, lean stature"] = new("Small", "I'm a pretty big guy", Fact.Seen),
        ["Hao Chen|fidgety hands"] = new("Fidgety", "My hands are steady", Fact.Seen),
        ["Randy Patel|tattoos across chest and arms"] = new("Tattoos", "My skin is an unwritten page", Fact.Seen),
        ["Randy Patel|tall"] = new("Tall", "I am a man of modest height", Fact.Seen),
        ["Russell Crane|extremely muscular"] = new("Muscular", "I'm not that big", Fact.Seen),
        ["Russell Crane|shiny bald head"] = new("Bald", "I got plenty of hair", Fact.Seen),
        ["Corey Bishop|often carries a satchel"] = new("A satchel", "I don't carry a bag", Fact.Seen),
        ["Dimitri Markou|gold piercing on left ear"] = new("A piercing", "Never had my ears done", Fact.Seen),
        ["Dimitri Markou|often carries a rifle"] = new("A rifle", "I don't own a gun", Fact.Habit),
        ["Kelechi Okafor|always purchases 3 water bottles"] = new("Water", "I seldom buy water at all", Fact.Habit),
        ["Margot Beaumont|always wears formal attire"] = new("Formal attire", "I dress down most days", Fact.Seen),
        ["Mateo Benitez|often dirty from work"] = new("Dirty", "I keep clean", Fact.Seen),
        ["Mateo Benitez|always has a toothpick in his mouth"] = new("A toothpick", "Never chewed a toothpick in my life", Fact.Seen),
        ["Oswald Snoot|wide stare"] = new("My stare", "I hardly look at anyone", Fact.Seen),
        ["Oswald Snoot|big nose"] = new("My nose", "It's a small nose. Delicate, even", Fact.Seen),
        ["Toby Finch|bright ginger hair"] = new("Ginger", "My hair's brown", Fact.Seen),
        ["Toby Finch|often wears a beanie"] = new("A beanie", "Hats make my head itch", Fact.Seen),
        ["Bronte Phelps|only purchases water"] = new("Water", "I buy all sorts", Fact.Habit),
        ["Dia Nuur|small slit on his right eyebrow"] = new("My eyebrow", "Nothing wrong with my eyebrow", Fact.Seen),
        ["Dia Nuur|spending amount always adds up to even numbers"] = new("Even numbers", "I just spend whatever", Fact.Habit),
        ["Frank Park|unable to smell"] = new("Smell", "My nose works fine", Fact.Habit),
        ["Frank Park|overweight"] = new("Overweight", "I'm skin and bone from walking the route", Fact.Seen),
        ["Frankie Bell|missing the tip of his left thumb"] = new("My thumb", "All ten fingers, all in one piece", Fact.Seen),
        ["Frankie Bell|only purchases snacks"] = new("Snacks", "I buy proper groceries", Fact.Habit),
        ["Imani Green|always has a cross attached to her belt"] = new("A cross", "I'm not religious", Fact.Seen),
        ["Imani Green|lives alone"] = new("Alone", "My boyfriend lives with me", Fact.Kin),
        ["Jin Seo|birthmark on right hand"] = new("Birthmark", "My hands are clean", Fact.Seen),
        ["John Smith|father of two"] = new("Kids", "No kids. It's just me", Fact.Kin),
        ["John Smith|always keeps a pencil behind right ear"] = new("A pencil", "I use a pen", Fact.Seen),
        ["Misaki Ono|layered black hair"] = new("My hair", "My hair's all one length", Fact.Seen),
        ["Molly Foster|often hums to herself"] = new("Humming", "I can't carry a tune", Fact.Habit),
        ["Molly Foster|overweight"] = new("Overweight", "I'm thin as a rail", Fact.Seen),
        ["Nico Sethi|always carries a large backpack"] = new("A backpack", "I travel light", Fact.Seen),
        ["Nolan Sterling|superhero fanatic"] = new("Superheroes", "Can't stand comic books", Fact.Habit),
        ["Nolan Sterling|always wears thick glasses"] = new("Glasses", "My eyes are perfect", Fact.Seen),
        ["Tomas Vega|burn scar around his right wrist"] = new("A scar", "No scars", Fact.Seen),
        ["Tomas Vega|always purchases exactly three items"] = new("Three items", "I buy what I need", Fact.Habit),
        ["Tony Marconi|receding hairline"] = new("Hairline", "Full head of hair", Fact.Seen),
        ["Trey Banks|red eye tattoo on his left hand"] = new("A tattoo", "No tattoos on me", Fact.Seen),
        ["Trey Banks|often dressed in black"] = new("Black", "I mostly wear colours", Fact.Seen),
        ["Yvonne Johnson|always wears heels"] = new("Heels", "Flats, always. My feet can't take heels", Fact.Seen),
        ["Yvonne Johnson|doll enthusiast"] = new("Dolls", "I've never cared for dolls", Fact.Habit),
    };
    /// <summary>Written answer about a detail, for the dossier.</summary>
    public static readonly Dictionary<string, Written> FeatureLines = new(StringComparer.Ordinal)
    {
        ["Pan Yu|speaks in broken english"] = new("My English is perfectly fine, thank you. I've spoken it all my life.", true),
        ["Amelia Kramer|often repeats questions back when answering"] = new("No, I don't. I just answer what I'm asked.", false),
        ["Corey Bishop|frequently asks questions"] = new("Do I? I don't think I ask that many. Why, does it say that?", false),
        ["Danielle Bennett|unable to speak"] = new("I can talk just fine.", false),
        ["Kelechi Okafor|always uses formal speech"] = new("Nah, I talk like anybody else, man.", false),
        ["Youssef Morad|often clears throat before speaking"] = new("No. I do not do that. Never.", true),
        ["Bronte Phelps|partly deaf, results in her often yelling"] = new("No. My hearing's perfect.", true),
        ["Odessa Moyo|snake tattoo on her left arm"] = new("A tattoo? Odessa has never been tattooed, darling. Not once.", false),
        ["Odessa Moyo|refers to herself in the third person"] = new("I don't know what you mean, darling. I talk like anybody else.", false),
    };
    /// <summary>What the Doppelganger says its job is, for the survivor dossier.</summary>
    public static readonly Dictionary<string, Written> JobLines = new(StringComparer.Ordinal)
    {
        ["Bonnie McCree"] = new("{Jc}. It's been a long night.", false),
        ["Amelia Kramer"] = new("What's my occupation? I'm {aJ}.", false),
        ["Mark Ellison"] = new("Indeed. I am {aJ}.", false),
        ["Pan Yu"] = new("Yes boss, {J} is my job.", false),
        ["Frankie Bell"] = new("Yeah. {Jc}. And no, you don't get a demonstration.", false),
        ["Tony Marconi"] = new("{Jc}, kid. Say it with a little respect.", false),
        ["Yvonne Johnson"] = new("I'm {aJ}, dear. I keep things nice and tidy.", false),
        ["Misaki Ono"] = new("I-I... I'm {aJ}. W-Well... I try to be.", true),
        ["Lena Rowe"] = new("Y-yeah. I'm {aJ}. Not a... good one or anything.", true),
        ["Odessa Moyo"] = new("Odessa is {aJ}, darling. Surely you knew that.", false),
        ["Randy Patel"] = new("{Jc}. One must serve the machine somehow.", false),
        ["Ryan Holt#7"] = new("{Jc}. You don't need to know more than that.", false),
        ["Colin Shirley"] = new("{Jc}. You couldn't tell?", false),
        ["Keith Hargreaves#118"] = new("{Jc}. You couldn't tell from the outfit, chap?", false),
        ["Richard McCree"] = new("Hey, hey, don't get mad at me. I'm just {aJ}.", false),
        ["Evan Walker"] = new("Yeah, {J}. Would've rather been a corporate lawyer, but it feeds the kid.", false),
        ["Darla Groves"] = new("{Jc}. Been at it for as long as I can remember.", false),
        ["Derrick Vaughn"] = new("Yep. {Jc}. Keeps me movin'.", false),
        ["Daniel Flores"] = new("Yep, {J}! Best job in the world!", false),
        ["Karen Whitfield"] = new("Yep. {Jc}. A damn good one as well.", false),
        ["Martha Collins"] = new("Yes, {J}. Had to pick up a job thanks to the divorce.", false),
        ["Ricky Lawson"] = new("I'm {aJ} now. Make my own hours.", false),
        ["Aaliyah Johnson"] = new("{Jc}. Seven years on the job.", false),
        ["Bartholomew Kessler"] = new("I work as {aJ}. Among other responsibilities.", false),
        ["Dilbert Hickman"] = new("{Jc}. Stable job, a house... I could take good care of you...", false),
        ["Andal Khan"] = new("Yeah, {J}. Not too far from here.", false),
        ["Rolf Bush"] = new("Yes, well. {Jc}, mostly.", false),
        ["Diane Hays"] = new("{Jc}. Yeah, yeah, who cares.", false),
        ["Russell Crane"] = new("{Jc}. Heavier work than yours.", false),
        ["Corey Bishop"] = new("Technically I'm {aJ}. Does the database say that?", false),
        ["Margot Beaumont"] = new("{Jc}. Not that I'd expect you to understand.", false),
        ["Frank Park"] = new("{Jc}. Worst job in town, I bet.", false),
        ["John Smith"] = new("{Jc}. Nothing too exciting.", false),
    };
    /// <summary>What the Doppelganger says its birthday is, for the survivor dossier.</summary>
    public static readonly Dictionary<string, Written> YearLines = new(StringComparer.Ordinal)
    {
        ["Nolan Sterling"] = new("Born {DATE}, {Y}! A hero has to start somewhere!", false),
        ["Odessa Moyo"] = new("Odessa was born {DATE}, {Y}, darling.", false),
        ["Pan Yu"] = new("Computer is wrong, boss. I born {Y}.", false),
        ["Danielle Bennett"] = new("{DATE}. {Y}.", false),
    };
    /// <summary>The report's row for a mistake about a date, notebook's voice. "{Po}" is the copy's possessive, "{Pc}" the copy standing at the start of its own sentence.</summary>
    public static readonly string[] YearReports =
    [
        "Doppelganger - Said {P} was born in {W}. The database says {R}.",
        "Doppelganger - Gave {W} as {Po} year of birth. The real one was born in {R}.",
        "Doppelganger - The real one was born in {R}. This one said {W}.",
        "Doppelganger - Wrong birth year. {Pc} said {W}, the database has {R}.",
    ];
    /// <summary>The report's row for a mistake about age, notebook's voice.</summary>
    public static readonly string[] AgeReports =
    [
        "Doppelganger - Said {P} was {W}. Going by the database, the real one is {R}.",
        "Doppelganger - Claimed to be {W} years old. The database puts {Po} age at {R}.",
    ];
    /// <summary>The report's row for a mistake about a job, notebook's voice. "{DB}" is the database's version of the same job.</summary>
    public static readonly string[] JobReports =
    [
        "Doppelganger - Claimed to work as {aJ}. The database says {DB}.",
        "Doppelganger - Said {P} was {aJ}, but the database says {DB}.",
        "Doppelganger - Gave {Po} job as {aJ}. The database says {DB}.",
        "Doppelganger - The database says {DB}. This one said {P} was {aJ}.",
    ];
    /// <summary>The report's row for a Feature the record is specific about, notebook's voice.</summary>
    public static readonly string[] FeatureReports =
    [
        "Doppelganger - The database says '{F}'. When asked, {P} denied it.",
        "Doppelganger - The description says '{F}', but {P} claimed otherwise.",
        "Doppelganger - Denied '{F}', which is on {Po} record.",
        "Doppelganger - {Poc} record says '{F}'. This one said it wasn't true.",
    ];
    /// <summary>For the rosters that have no description to name: the dates and ages, notebook's voice.</summary>
    public static readonly string[] PlainYearReports =
    [
        "Doppelganger - Gave {W} as the year of birth. The database says {R}.",
    ];
    /// <summary>
    /// Like PlainYearReports, this single template has no {P}, {Po} or {Pc} placeholder, so it
    /// reads the same whatever the resident's pronouns. With only one entry, zero is the only valid
    /// index into it.
    /// </summary>
    public static readonly string[] PlainAgeReports =
    [
        "Doppelganger - Claimed to be {W} years old. Going by the database, the real one is {R}.",
    ];
    /// <summary>
    /// Its text is the same as the first entry of JobReports. It keeps {aJ} and {DB}, so only the
    /// claimed job and the database's job need values.
    /// </summary>
    public static readonly string[] PlainJobReports =
    [
        "Doppelganger - Claimed to work as {aJ}. The database says {DB}.",
    ];
    /// <summary>
    /// Matches the first entry of FeatureReports with the {P} subject dropped, so "When asked,
    /// denied it" has no pronoun. Only {F} needs a value, and it sits inside single quotes in the
    /// stored text.
    /// </summary>
    public static readonly string[] PlainFeatureReports =
    [
        "Doppelganger - The database says '{F}'. When asked, denied it.",
    ];
}

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

using TombsAndTravellers.Rules.Run;

namespace TombsAndTravellers.Rules.Characters;

/// <summary>The character a player brings to the table: who they are and what every banked run has done to
/// them. Keep in step with engine/browser/game/character.ts.</summary>
public sealed record Character(string Id, string Name, string Class, bool Fallen, int Xp);

/// <summary>What one finished run means for the character - observable by the player the next time they start.</summary>
public sealed record RunNote(int Xp, bool Fallen, int Pid, long Start, long RunId, int Banked);

/// <summary>What reading the character file could come to.</summary>
public abstract record CharacterRead
{
    public sealed record Ok(Character Character) : CharacterRead;
    public sealed record Unreadable(string Why) : CharacterRead;

    // A file written by a later version of the game: not a character's fault, so not another "start fresh".
    public sealed record Newer(int Version) : CharacterRead;
}

/// <summary>The character's file on disk, and what a finished run means for it. Keep in step with engine/browser/game/character.ts.</summary>
public static partial class CharacterFile
{
    private const int Version = 1;
    private static readonly string[] Classes = ["paladin", "ranger"];
    /// <summary>
    /// \z is used rather than $, so a trailing newline such as "abc\n" does not pass.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_]{3,20}\\z")]
    private static partial Regex NameRule();
    [GeneratedRegex("^[0-9a-f]{16}\\z")]
    private static partial Regex IdRule();

    /// <summary>Null when the name may be used.</summary>
    public static string? CheckName(string name) => NameRule().IsMatch(name) ? null : "3 to 20 letters, digits or underscores";

    public static Character New(string name, string cls, Random rng)
    {
        // The name rule's message becomes the exception message.
        if (CheckName(name) is { } bad) throw new ArgumentException(bad, nameof(name));
        // The class match is case-sensitive, so "Paladin" is rejected.
        if (Array.IndexOf(Classes, cls) < 0) throw new ArgumentException($"Unknown class '{cls}'.", nameof(cls));
        var bytes = new byte[8];
        rng.NextBytes(bytes);
        // Eight random bytes give 16 lowercase hex characters, exactly what IdRule accepts when
        // the file is read back.
        return new Character(Convert.ToHexStringLower(bytes), name, cls, false, 0);
    }

    /// <summary>
    /// This writes the current version, so Parse accepts its own output.
    /// </summary>
    public static string ToJson(Character c) => JsonSerializer.Serialize(new Dictionary<string, object?>
    {
        ["version"] = Version, ["id"] = c.Id, ["name"] = c.Name,
        ["class"] = c.Class, ["fallen"] = c.Fallen, ["xp"] = c.Xp,
    });

    public static CharacterRead Parse(string json)
    {
        try
        {
            // Disposing the document returns its pooled buffers.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // TryGetProperty throws on a non-object root, so the kind is checked first.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("version", out var v) || !v.TryGetInt32(out var version))
                return new CharacterRead.Unreadable("no version");
            if (version > Version) return new CharacterRead.Newer(version);
            // Only the current version is read; an older file comes back as Unreadable, not Newer.
            if (version < Version) return new CharacterRead.Unreadable("no version");
            var id = root.GetProperty("id").GetString();
            var name = root.GetProperty("name").GetString();
            var cls = root.GetProperty("class").GetString();
            var fallen = root.GetProperty("fallen").GetBoolean();
            // An xp beyond int range throws FormatException here, which becomes Unreadable below.
            var xp = root.GetProperty("xp").GetInt32();
            if (id is null || !IdRule().IsMatch(id)) return new CharacterRead.Unreadable("bad id");
            return name is not null && cls is not null && CheckName(name) is null && Array.IndexOf(Classes, cls) >= 0 && xp >= 0
                ? new CharacterRead.Ok(new Character(id, name, cls, fallen, xp))
                : new CharacterRead.Unreadable("bad value");
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            // The filter covers missing fields (KeyNotFoundException), wrong value kinds
            // (InvalidOperationException) and out-of-range numbers (FormatException); any other
            // exception propagates.
            return new CharacterRead.Unreadable(e.Message);
        }
    }

    /// <summary>What the run did to the character - what it banked (read once, next start) and whether they fell.</summary>
    public static Character Apply(Character c, HeroOutcome outcome, int xp) => c with
    {
        Xp = (int)Math.Min((long)c.Xp + (outcome.BanksXp ? Math.Max(xp, 0) : 0), int.MaxValue),
        Fallen = c.Fallen || outcome is HeroOutcome.Fallen,
    };

    /// <summary>
    /// What one finished run means for the character file: the difference between what the engine
    /// said it earned and what the player had already been banked at the run's start (the note's
    /// banked field, so a death does not take what was banked, and a leaving does not pay for
    /// what the engine banked on the way out).
    /// </summary>
    public static Character ApplyNote(Character c, RunNote note) =>
        Apply(c, note.Fallen ? new HeroOutcome.Fallen() : new HeroOutcome.LeftSafely(),
            Math.Max(note.Xp - note.Banked, 0));

    public static string NoteJson(RunNote n) => JsonSerializer.Serialize(new Dictionary<string, object?>
    {
        ["xp"] = n.Xp, ["fallen"] = n.Fallen, ["pid"] = n.Pid, ["start"] = n.Start, ["runId"] = n.RunId, ["banked"] = n.Banked,
    });

    public static RunNote? ParseNote(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A root that is not an object makes GetProperty throw, which ends as null.
            var xp = root.GetProperty("xp").GetInt32();
            var banked = root.GetProperty("banked").GetInt32();
            // Negative xp or banked gives null; pid, start and runId are read only after that and
            // are not range checked.
            return xp >= 0 && banked >= 0
                ? new RunNote(xp, root.GetProperty("fallen").GetBoolean(), root.GetProperty("pid").GetInt32(), root.GetProperty("start").GetInt64(), root.GetProperty("runId").GetInt64(), banked)
                : null;
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }
}

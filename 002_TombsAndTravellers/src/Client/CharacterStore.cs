using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TombsAndTravellers.Rules.Characters;

namespace TombsAndTravellers.Client;

// Lists, creates and saves characters into one folder as JSON files.
// The UI never touches the file shape; it works with Character and CharacterRead.
public sealed class CharacterStore
{
    string root;
    public CharacterStore(string root) => this.root = root;
    string CharacterPath(string id) => Path.Combine(root, id + ".json");
    string NotePath(string id) => Path.Combine(root, id + NoteEnd);

    const string NoteEnd = ".run.json";

    public IReadOnlyList<(string File, CharacterRead Read)> List()
    {
        // A missing folder reads as an empty roster and is not created here.
        if (!Directory.Exists(root)) return Array.Empty<(string, CharacterRead)>();
        List<(string File, CharacterRead Read)> files = new List<(string File, CharacterRead Read)>();
        // Run notes also end in .json, so they are filtered out here. Results are sorted by full
        // path so the order is stable between calls.
        files.AddRange(Directory.EnumerateFiles(root, "*.json")
            .Where(f => !f.EndsWith(NoteEnd, StringComparison.Ordinal))
            .Order()
            .Select(f => (File: Path.GetFileName(f), Read: Read(f))));
        return files.AsReadOnly();
    }

    public Character Create(string name, string cls)
    {
        Character character = CharacterFile.New(name, cls, Random.Shared);
        Save(character);
        return character;
    }

    // Written via a temp file and a replace, so a crash mid-write cannot leave the roster
    // half-written.
    public void Save(Character c)
    {
        string path = CharacterPath(c.Id);
        // An existing file this game cannot read is never overwritten, so its contents are not
        // lost.
        if (File.Exists(path) && Read(path) is not CharacterRead.Ok)
            throw new InvalidOperationException($"{c.Id}.json cannot be read by this game and is left alone");
        Directory.CreateDirectory(root);
        // The process id keeps two running clients from writing to the same temp file.
        string temp = $"{path}.{Environment.ProcessId}.tmp";
        File.WriteAllText(temp, CharacterFile.ToJson(c));
        File.Move(temp, path, overwrite: true);
    }

    // Early saves: banking keeps the character current when the client closes before
    // the run ends, or while the server is offline after the grace period.
    public void WriteNote(string id, RunNote n)
    {
        // A note from a different run is replaced outright. Only a note for the same run keeps its
        // higher Banked value.
        RunNote? held = ReadNote(id);
        if (held is not null && held.RunId == n.RunId)    // banking only ever moves forward
            n = n with { Banked = Math.Max(n.Banked, held.Banked) };
        Directory.CreateDirectory(root);
        string temp = $"{NotePath(id)}.{Environment.ProcessId}.tmp";
        File.WriteAllText(temp, CharacterFile.NoteJson(n));
        File.Move(temp, NotePath(id), overwrite: true);
    }

    // The result for the run that produced this character's note, less the xp already
    // banked for that run; the note is dropped once the result is saved.
    public void SaveResult(string id, long runId, TombsAndTravellers.Rules.Run.HeroOutcome outcome, int xp)
    {
        bool applied = false;
        Character? c = Load(id);
        if (c is not null)
        {
            RunNote? pending = ReadNote(id);
            // Banked xp counts only for the same run. For example, 120 xp with 50 banked applies
            // 70, and banked above xp applies 0.
            int banked = pending is not null && pending.RunId == runId ? pending.Banked : 0;
            Save(CharacterFile.Apply(c, outcome, Math.Max(xp - banked, 0)));
            applied = true;
        }
        // If the character file exists but could not be loaded, the note is kept so the progress
        // is not lost.
        if (applied || !File.Exists(CharacterPath(id))) File.Delete(NotePath(id));
    }

    /// <summary>
    /// Leaving applies 0 xp, so whatever was banked stands as the final gain.
    /// </summary>
    public void SaveLeft(string id) => SaveResult(id, 0, new TombsAndTravellers.Rules.Run.HeroOutcome.LeftByChoice(), 0);

    // Applies notes a previous run left behind (banked progress from a crash or an
    // offline spell after the grace period).
    public int ApplyPendingNotes()
    {
        if (!Directory.Exists(root)) return 0;
        int applied = 0;
        // An IO error skips only that note, and it stays for a later pass.
        foreach (string file in Directory.EnumerateFiles(root, "*" + NoteEnd).Order())
            try
            {
                // Strips ".run.json" to get the character id.
                string id = Path.GetFileName(file)[..^NoteEnd.Length];
                // A note whose writer is still alive is left to that writer.
                if (Apply(id, respectLiveWriter: true)) applied++;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return applied;
    }

    // One character's pending note, applied even while its writer is alive.
    public bool ApplyNote(string id) => Apply(id, respectLiveWriter: false);

    bool Apply(string id, bool respectLiveWriter)
    {
        string notes = NotePath(id);
        if (!File.Exists(notes)) return false;
        RunNote? n = CharacterFile.ParseNote(File.ReadAllText(notes));
        if (respectLiveWriter && n is not null && Rules.Host.ParentWatch.IsAlive(n.Pid, n.Start))
            return false;
        // A note that cannot be parsed, or whose character is gone, can never be applied and is
        // dropped.
        if (n is null || !File.Exists(CharacterPath(id)))
            File.Delete(notes);
        else
        {
            Character? c = Load(id);
            if (c is not null)
            {
                Character healed = CharacterFile.ApplyNote(c, n);
                if (healed != c) Save(healed);
                // The note is kept with Banked raised to its Xp, so the later result subtracts it
                // instead of counting it twice. For example, Xp 80 with Banked 30 becomes Banked
                // 80, and a final 100 then adds 20.
                WriteNote(id, n with { Banked = Math.Max(n.Banked, n.Xp) });
                // True only when the note actually changed the character.
                return healed != c;
            }
        }
        return false;
    }

    RunNote? ReadNote(string id)
    {
        try
        {
            // A note that cannot be read is treated as absent.
            return File.Exists(NotePath(id)) ? CharacterFile.ParseNote(File.ReadAllText(NotePath(id))) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    // Null when the file is missing or cannot be read as a character.
    Character? Load(string id) =>
        File.Exists(CharacterPath(id)) && Read(CharacterPath(id)) is CharacterRead.Ok { Character: var c } ? c : null;

    // A file we cannot read comes back as Unreadable instead of throwing.
    static CharacterRead Read(string path)
    {
        try { return CharacterFile.Parse(File.ReadAllText(path)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { return new CharacterRead.Unreadable(e.Message); }
    }
}

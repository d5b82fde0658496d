using Godot;
using TombsAndTravellers.Rules.Characters;

namespace TombsAndTravellers.Client.Screens;

/// <summary>
/// The characters that belong to this install. The server keeps nothing and asks
/// nothing, so one install is its own people: making and laying one down happens
/// here, with no connection, and only what is picked is offered to a world.
///
/// This screen minds its surfaces and their fate. What a character is, what a
/// file may hold and where any of it lives are the rules assemblies',
/// because a character travels with the person and should not depend on which
/// client draws it. A file that will not be made (no place to write, a full
/// drive) is reported here with the words of the error that stopped it.
/// </summary>
public partial class Characters : Screen
{
	private static readonly string[] Classes = ["paladin", "ranger"];

	/// <summary>Where the characters are kept.</summary>
	public CharacterStore? Store { get; init; }

	/// <summary>The character to take into a world.</summary>
	public Action<Character> Picked { get; set; } = _ => { };

	/// <summary>To the options.</summary>
	public Action Options { get; set; } = () => { };

	public LineEdit NewName { get; } = new() { PlaceholderText = "New character's name" };
	public OptionButton NewClass { get; } = new();
	public Button CreateButton { get; }
	public Label Message { get; } = new() { AutowrapMode = TextServer.AutowrapMode.WordSmart };

	private readonly VBoxContainer _list = new();

	public Characters()
	{
		Box.AddChild(new Label { Text = "Your characters", HorizontalAlignment = HorizontalAlignment.Center }
		);
		Box.AddChild(_list);
		// Added in the order of Classes, so Selected indexes straight into it at Create.
		foreach (string name in Classes) NewClass.AddItem(Capital(name));
		Box.AddChild(NewName);
		Box.AddChild(NewClass);
		CreateButton = AddButton(Box, "Create", Create);
		Box.AddChild(Message);
		AddButton(Box, "Options", () => Options());
		AddButton(Box, "Quit", () => GetTree().Quit());
	}

	public override void _Ready() => Reload();

	/// <summary>The pick buttons, by what is written on them.</summary>
	public IEnumerable<Button> CharacterButtons => _list.GetChildren().OfType<Button>().Where(b => !b.IsQueuedForDeletion());

	private void Create()
	{
		string name = NewName.Text.Trim();
		string? refused = CharacterFile.CheckName(name);
		if (refused is not null) { Message.Text = "Name: " + refused; return; }

		// Any other exception is left to propagate.
		try { Store!.Create(name, Classes[NewClass.Selected]); }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{ Message.Text = "Could not save the character: " + e.Message; return; }
		// Reached only on success, so a failed save keeps the typed name and its message.
		NewName.Text = "";
		Reload();
	}

	private void Reload()
	{
		// Clears any earlier refusal or save error.
		Message.Text = "";
		foreach (Node child in _list.GetChildren())
		{
			// Removed at once rather than at the end of the frame, so the new buttons are the only
			// ones in the list.
			_list.RemoveChild(child);
			child.QueueFree();
		}

		foreach ((string name, CharacterRead read) in Store!.List())
		{
			var button = new Button();
			button.Text = read switch
			{
				CharacterRead.Ok { Character: { Fallen: true } c }
					=> $"{c.Name}, {Capital(c.Class)}: Fallen",
				CharacterRead.Ok { Character: var c }
					=> $"{c.Name}, {Capital(c.Class)}, {c.Xp} XP",
				CharacterRead.Newer => $"{name}: made by a newer game",
				CharacterRead.Unreadable => $"{name}: cannot be read",
				null => throw new InvalidOperationException("empty read"),
			};
			// Only a readable character that has not fallen can be picked. Fallen, newer and
			// unreadable ones stay listed but disabled.
			button.Disabled = read is not CharacterRead.Ok { Character.Fallen: false };

			if (read is CharacterRead.Ok { Character: { Fallen: false } playable })
				button.Pressed += () => Picked(playable);
			_list.AddChild(button);
		}
	}

	/// <summary>
	/// The word must not be empty, or word[0] throws.
	/// </summary>
	private static string Capital(string word) => char.ToUpperInvariant(word[0]) + word[1..];
}

/*
 * Shows the party's names and a Start button that only the host sees, rebuilding both on ready and
 * whenever the client reports a roster change or host information.
 */
using Godot;
using System;
using TombsAndTravellers.Net;

namespace TombsAndTravellers.Client.Screens;

using System.Linq;

// The party waits here between runs. Only the host may start the next one.
public partial class WaitingRoom : Screen
{
    public RunClient Client { get; init; }
    public Action Leave { get; init; } = () => { };
    public Button StartButton { get; }
    public Label Names { get; } = new() { HorizontalAlignment = HorizontalAlignment.Center };
    public Label Notice { get; } = new() { AutowrapMode = TextServer.AutowrapMode.WordSmart };

    public WaitingRoom()
    {
        Box.AddChild(new Label { Text = "Waiting room", HorizontalAlignment = HorizontalAlignment.Center });
        Box.AddChild(Names);
        Box.AddChild(Notice);

        // Hidden here; Refresh shows it only when the client says it is host.
        StartButton = AddButton(Box, "Start", () => Client.RequestStart());
        StartButton.Visible = false;
        AddButton(Box, "Leave", () => Leave());

        // Dims whatever stands behind the screen.
        var dim = new ColorRect { Color = new(0, 0, 0, 0.6f), MouseFilter = Control.MouseFilterEnum.Ignore };
        dim.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(dim);
        // Moved to the first child so it is drawn beneath the box, and it ignores the mouse so the
        // buttons stay clickable.
        MoveChild(dim, 0);
    }

    public override void _Ready()
    {
        Client.RosterChanged += Refresh;
        Client.HostInfoReceived += _ => Refresh();
        Refresh();
    }

    private void Refresh()
    {
        // One name per line, ordered by key so the list does not reshuffle.
        Names.Text = string.Join("\n", Client.Names.OrderBy(n => n.Key).Select(n => n.Value));
        StartButton.Visible = Client.IsHost;
    }
}

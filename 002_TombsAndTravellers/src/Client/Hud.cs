using Godot;
namespace TombsAndTravellers.Client;
// TEMPORARY SHELL
public partial class Hud : Control
{
    public TombsAndTravellers.Net.RunClient Client { get; set; }
    public PlayerInput Input { get; set; }
    public System.Action Rejoin { get; set; }
    public bool Blocking => false;
    public Label HostLabel { get; } = new();
    public Screens.WaitingRoom WaitingRoom { get; set; }
    public void Leave() { }
    public void UseMenu(System.Action a, System.Action b) { }
    public void ShowReconnecting() { }
    public void HideReconnecting() { }
    public void ShowLost() { }
}

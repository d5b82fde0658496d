using Godot;
using TombsAndTravellers.Rules;

namespace TombsAndTravellers.Client;

/// <summary>The saved network settings</summary>
public sealed class NetworkSettings
{
    private const string Section = "network";
    private const string Key = "noray_host";
    private const string LanKey = "lan_address";
    private const int DefaultPort = 8890;
    private const int MaxHost = 253;

    private readonly string _path;
    /// <summary>
    /// When set, this address is both shown and joined, and saved text never replaces it.
    /// </summary>
    private readonly (string Host, int Port)? _forced;
    private string _text;

    /// <param name="defaultHost">Used when there is no saved server - localhost in a development run</param>
    public NetworkSettings(string path = "",
            string defaultHost = "", (string, int)? forced = null)
    {
        _path = path;
        _forced = forced;
        ConfigFile file = new();
        // With no path, or a file that will not load, the default host is used.
        _text = path != "" && file.Load(path) == Error.Ok
            ? file.GetValue(Section, Key, defaultHost).AsString()
            : defaultHost;
        // A file that did not load leaves the config empty, so the key reads as unset.
        LanAddress = file.GetValue(Section, LanKey, "").AsString();
    }

    /// <summary>Where the Play screen asks for LAN games; empty for the broadcast address</summary>
    public string LanAddress { get; }

    /// <summary>host or host:port - what the settings page shows</summary>
    public string Text => _forced is var (host, port) ? $"{host}:{port}" : _text;

    /// <summary>The address to join now - null when there is no usable server</summary>
    public (string Host, int Port)? Address => _forced ?? Parse(_text);

    /// <summary>Whether --noray set the address for this run</summary>
    public bool Forced => _forced != null;

    /// <returns>An error to show, or null when the settings are saved</returns>
    public string Save(string text)
    {
        text = text.Trim();
        // Empty text is accepted and clears the server, so Address becomes null.
        if (text != "" && Parse(text) == null)
            return "The join server is host or host:port, for example example.org:8890";
        _text = text;
        if (_path == "")
            return null;
        ConfigFile file = new();
        // The file is loaded first so that saving keeps its other sections and keys.
        file.Load(_path);
        file.SetValue(Section, Key, text);
        return file.Save(_path) == Error.Ok ? null : "The settings could not be saved";
    }


    private static (string Host, int Port)? Parse(string text)
    {
        text = text.Trim();
        // Spaces and hosts longer than MaxHost characters are rejected before any parsing.
        if (text == "" || text.Contains(' ') || text.Length > MaxHost)
            return null;
        (string Host, int Port)? address = LaunchOptions.TryParseHostPort(text);
        if (address == null)
            // An IPv6 address without a port has no closing bracket and colon
            return text.Contains(':') ? null : (text, DefaultPort);
        return address;

    }

}

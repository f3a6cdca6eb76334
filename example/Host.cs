// Does the host's part for ZalnoRix: the loader's GameObject with the plug-in, the game's round and
// players, and the engine's Update calls. The example program and the tests share it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using GameNetcodeStuff;
using UnityEngine;
using ZalnoRix;

public class Host
{
    public const string Commands =
        "commands: round NAME,NAME,... | join PLAYER SUITID | suit PLAYER SUITID | leave PLAYER | endround | quit";

    private readonly GameObject loader;
    private StartOfRound round;

    public readonly Dictionary<string, PlayerControllerB> Players = new Dictionary<string, PlayerControllerB>();

    public Host()
    {
        loader = new GameObject("BepInEx_Manager");
        loader.AddComponent<Plugin>();
    }

    /// <summary>Reads commands until quit or the end of the input, then unloads the plug-in.</summary>
    public void Run(TextReader input, TextWriter output)
    {
        string line;
        while ((line = input.ReadLine()) != null && line.Trim() != "quit")
        {
            if (!Command(line))
            {
                output.WriteLine(Commands);
                continue;
            }
            Poll();
            output.Write(Describe());
        }
        Quit();
    }

    /// <summary>Carries out one command; false if the line can't be read.</summary>
    public bool Command(string line)
    {
        string[] words = line.Trim().Split(new[] { ' ' }, 2);
        string rest = words.Length > 1 ? words[1] : "";
        string[] args = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        int suitId = 0;
        bool playerAndSuit = args.Length == 2 && int.TryParse(args[1], out suitId);
        switch (words[0])
        {
            case "round" when rest.Length > 0:
                NewRound(rest.Split(','));
                return true;
            case "join" when playerAndSuit && !Players.ContainsKey(args[0]):
                Join(args[0], suitId);
                return true;
            case "suit" when playerAndSuit && Players.ContainsKey(args[0]):
                Players[args[0]].currentSuitID = suitId;
                return true;
            case "leave" when args.Length == 1 && Players.ContainsKey(args[0]):
                Players[args[0]].isPlayerControlled = false;
                return true;
            case "endround" when args.Length == 0:
                UnityEngine.Object.Destroy(round?.gameObject);
                return true;
            default:
                return false;
        }
    }

    private void NewRound(string[] names)
    {
        UnityEngine.Object.Destroy(round?.gameObject);
        round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        round.unlockablesList = new UnlockablesList();
        foreach (string name in names)
            round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = name });
        round.allPlayerScripts = Players.Values.ToArray();
        StartOfRound.Instance = round;
    }

    private void Join(string name, int suitId)
    {
        GameObject body = new GameObject(name);
        PlayerControllerB player = body.AddComponent<PlayerControllerB>();
        player.playerUsername = name;
        player.isPlayerControlled = true;
        player.currentSuitID = suitId;

        Transform parent = Child("metarig", body.transform);
        List<Transform> bones = new List<Transform>();
        foreach (string bone in new[] { "spine", "spine.001", "spine.002" })
        {
            parent = Child(bone, parent);
            bones.Add(parent);
        }

        Material suit = new Material(Shader.Find("HDRP/Lit")) { name = "Suit" };
        suit.SetTexture("_BaseColorMap", new Texture2D(2, 2, TextureFormat.RGBA32, false));
        suit.SetColor("_BaseColor", new Color(0.5f, 0.3f, 0.1f, 1f));
        SkinnedMeshRenderer lod1 = Child("LOD1", body.transform).gameObject.AddComponent<SkinnedMeshRenderer>();
        lod1.bones = bones.ToArray();
        lod1.sharedMaterial = suit;

        Players[name] = player;
        if (round != null)
            round.allPlayerScripts = Players.Values.ToArray();
    }

    private static Transform Child(string name, Transform parent)
    {
        Transform child = new GameObject(name).transform;
        child.SetParent(parent, false);
        return child;
    }

    /// <summary>Sends Update to the plug-in for a little over a quarter second of real time.</summary>
    public void Poll()
    {
        float end = Time.realtimeSinceStartup + 0.3f;
        while (Time.realtimeSinceStartup < end)
        {
            loader.SendMessage("Update");
            Thread.Sleep(10);
        }
    }

    /// <summary>The parts the plug-in built on the player, each with its mesh renderer.</summary>
    public static MeshRenderer[] Parts(PlayerControllerB player) =>
        player.GetComponentsInChildren<MeshRenderer>(true);

    /// <summary>For every player, each part under its bones.</summary>
    public string Describe()
    {
        StringWriter text = new StringWriter(CultureInfo.InvariantCulture);
        foreach (KeyValuePair<string, PlayerControllerB> player in Players)
        {
            MeshRenderer[] parts = Parts(player.Value);
            if (parts.Length == 0) text.WriteLine(player.Key + ": no parts");
            foreach (MeshRenderer part in parts)
            {
                Material material = part.sharedMaterial;
                Texture2D texture = material.GetTexture("_BaseColorMap");
                Color[] pixels = texture.GetPixels();
                string colour = pixels.All(p => p.Equals(pixels[0]))
                    ? string.Format(CultureInfo.InvariantCulture, " colour {0:0.00} {1:0.00} {2:0.00}", pixels[0].r, pixels[0].g, pixels[0].b)
                    : "";
                text.WriteLine(player.Key + ": " + part.name + " on " + part.transform.parent.name + ", " +
                    part.GetComponent<MeshFilter>().sharedMesh.vertices.Length + " vertices, " + material.name +
                    ", texture " + texture.width + "x" + texture.height + colour);
            }
        }
        return text.ToString();
    }

    /// <summary>Unloads the plug-in: its GameObject is destroyed.</summary>
    public void Quit() => UnityEngine.Object.Destroy(loader);
}

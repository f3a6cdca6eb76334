using System;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;
using ZalnoRix;

// StartOfRound.Instance is static, so every test stays in this one class and they run one by one.
public class PluginTests : IDisposable
{
    private static readonly string PluginDir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
    private static readonly string[] Pictures = { "KjellaBelly.png", "KjellaBelly2.png", "KjellaBelly3.png" };
    // A 3x2 PNG picture.
    private static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAMAAAACCAYAAACddGYaAAAAGUlEQVR42mP4z8DwHwwZ/gMxiAQCTk7O/wCV1QwQLHcepAAAAABJRU5ErkJggg==");
    private static readonly Color Yellow = new Color(1.00f, 0.92f, 0.00f, 1.0f);
    private static readonly Color White = new Color(0.95f, 0.95f, 0.95f, 1.0f);
    private static readonly Color LightBlue = new Color(0.51f, 0.80f, 0.96f, 1.0f);

    private readonly TextWriter console = Console.Out;
    private readonly StringWriter log = new StringWriter();
    private readonly Host host;

    public PluginTests()
    {
        RemovePictures();
        Console.SetOut(log);
        host = new Host();
    }

    public void Dispose()
    {
        host.Quit();
        StartOfRound.Instance = null;
        Console.SetOut(console);
        RemovePictures();
    }

    private static void RemovePictures()
    {
        foreach (string picture in Pictures)
            File.Delete(Path.Combine(PluginDir, picture));
    }

    private void Do(params string[] commands)
    {
        foreach (string command in commands)
            Assert.True(host.Command(command), command);
        host.Poll();
    }

    private MeshRenderer[] Parts(string player) => Host.Parts(host.Players[player]);

    private MeshRenderer Part(string player, string name) => Parts(player).Single(p => p.name == name);

    private Mesh[] Meshes(string player) => Parts(player).Select(p => p.GetComponent<MeshFilter>().sharedMesh).ToArray();

    private static SkinnedMeshRenderer Lod1(PlayerControllerB player) =>
        player.GetComponentsInChildren<SkinnedMeshRenderer>(true).Single();

    private static void AssertFlat(Material material, Color colour)
    {
        Texture2D texture = material.GetTexture("_BaseColorMap");
        Assert.Equal((2, 2), (texture.width, texture.height));
        Assert.All(texture.GetPixels(), p => Assert.Equal(colour, p));
        Assert.Equal(Color.white, material.GetColor("_BaseColor"));
    }

    [Fact]
    public void Load_LogsTheVersionLine()
    {
        Assert.Contains("[Info   : ZalnoRix] ZalnoRix 2.2.1 - KJELLA1/2/3 variants, unchanged rounded body", log.ToString());
    }

    [Fact]
    public void FindSuits_TrimmedAnyCase_AndRescannedUntilThreeAreKnown()
    {
        Do("round Orange, kjella ,KJELLA1,kjella2,Kjella3 ,KJELLA4",
            "join A 0", "join B 1", "join C 2", "join D 3", "join E 4", "join F 5");
        Assert.Empty(Parts("A"));
        Assert.Empty(Parts("F"));
        Assert.Equal("KJELLA1_FAT", Part("B", "KJELLA_HIPS_BUTT").sharedMaterial.name);
        Assert.Equal("KJELLA1_FAT", Part("C", "KJELLA_HIPS_BUTT").sharedMaterial.name);
        Assert.Equal("KJELLA2_FAT", Part("D", "KJELLA_HIPS_BUTT").sharedMaterial.name);
        Assert.Equal("KJELLA3_FAT", Part("E", "KJELLA_HIPS_BUTT").sharedMaterial.name);

        Do("round Orange,Red");
        Assert.All(host.Players.Keys, p => Assert.Empty(Parts(p)));
        StartOfRound.Instance.unlockablesList.unlockables[1].unlockableName = "KJELLA2";
        host.Poll();
        Assert.Equal("KJELLA2_FAT", Part("B", "KJELLA_HIPS_BUTT").sharedMaterial.name);
    }

    [Fact]
    public void Dress_GivesAControlledWearerBellyAndHipsUnderTheHighestSpineBone()
    {
        Do("round Orange,KJELLA", "join Ann 1", "join Bo 0");
        Assert.Equal(new[] { "KJELLA_HIPS_BUTT", "KJELLA_TORSO_BELLY" }, Parts("Ann").Select(p => p.name).OrderBy(n => n));
        Assert.All(Parts("Ann"), p => Assert.Equal("spine.002", p.transform.parent.name));
        Assert.Equal(21 * 48 + 2, Part("Ann", "KJELLA_TORSO_BELLY").GetComponent<MeshFilter>().sharedMesh.vertices.Length);
        Assert.Equal(11 * 48 + 2, Part("Ann", "KJELLA_HIPS_BUTT").GetComponent<MeshFilter>().sharedMesh.vertices.Length);
        Assert.Empty(Parts("Bo"));
    }

    [Fact]
    public void Dress_FallsBackToSpine001_AndBuildsNothingWithoutLod1OrMaterial()
    {
        Do("round Orange,KJELLA,KJELLA2", "join Ann 0", "join Bo 0", "join Cy 0");
        UnityEngine.Object.Destroy(Lod1(host.Players["Ann"]).bones[2].gameObject);
        UnityEngine.Object.Destroy(Lod1(host.Players["Bo"]).gameObject);
        Material suit = Lod1(host.Players["Cy"]).sharedMaterial;
        Lod1(host.Players["Cy"]).sharedMaterial = null;
        Do("suit Ann 1", "suit Bo 1", "suit Cy 2");
        Assert.Equal(2, Parts("Ann").Length);
        Assert.All(Parts("Ann"), p => Assert.Equal("spine.001", p.transform.parent.name));
        Assert.Empty(Parts("Bo"));
        Assert.Empty(Parts("Cy"));

        Lod1(host.Players["Cy"]).sharedMaterial = suit;
        host.Poll();
        Assert.Equal(2, Parts("Cy").Length);
    }

    [Fact]
    public void Look_VariantColoursOnACopiedMaterial_AndTheBellyPicture_SharedByWearers()
    {
        File.WriteAllBytes(Path.Combine(PluginDir, "KjellaBelly.png"), Png);
        Do("round KJELLA,KJELLA2,KJELLA3", "join Ann 0", "join Bo 0", "join Cy 1", "join Di 2");
        Material belly = Part("Ann", "KJELLA_TORSO_BELLY").sharedMaterial;
        Assert.Equal("KJELLA1_BELLY", belly.name);
        Texture2D picture = belly.GetTexture("_BaseColorMap");
        Assert.Equal((3, 2), (picture.width, picture.height));
        Assert.Equal(Color.white, belly.GetColor("_BaseColor"));
        Material hips = Part("Ann", "KJELLA_HIPS_BUTT").sharedMaterial;
        Assert.Equal("KJELLA1_FAT", hips.name);
        AssertFlat(hips, Yellow);
        Assert.Same(belly, Part("Bo", "KJELLA_TORSO_BELLY").sharedMaterial);
        Assert.Same(hips, Part("Bo", "KJELLA_HIPS_BUTT").sharedMaterial);
        Assert.NotEqual(Color.white, Lod1(host.Players["Ann"]).sharedMaterial.GetColor("_BaseColor"));

        AssertFlat(Part("Cy", "KJELLA_HIPS_BUTT").sharedMaterial, White);
        AssertFlat(Part("Di", "KJELLA_HIPS_BUTT").sharedMaterial, LightBlue);
    }

    [Fact]
    public void Look_MissingOrUnreadablePicture_LeavesTheBellyFlat()
    {
        File.WriteAllBytes(Path.Combine(PluginDir, "KjellaBelly2.png"), new byte[] { 1, 2, 3, 4 });
        Do("round KJELLA,KJELLA2", "join Ann 0", "join Bo 1");
        Assert.Contains("[Warning: ZalnoRix] Mangler KjellaBelly.png", log.ToString());
        Assert.Contains("[Error  : ZalnoRix] Kunne ikke laste KjellaBelly2.png", log.ToString());
        Assert.All(Parts("Ann"), p => AssertFlat(p.sharedMaterial, Yellow));
        Assert.All(Parts("Bo"), p => AssertFlat(p.sharedMaterial, White));
        Assert.All(Parts("Bo"), p => Assert.Equal("KJELLA2_FAT", p.sharedMaterial.name));
    }

    [Fact]
    public void Follow_SuitSwitchLeaveGoneAndBrokenParts()
    {
        Do("round Orange,KJELLA,KJELLA3", "join Ann 1", "join Bo 1", "join Cy 1", "join Di 1", "join Ed 1");
        Mesh[] ann = Meshes("Ann"), bo = Meshes("Bo"), cy = Meshes("Cy");
        MeshRenderer diBelly = Part("Di", "KJELLA_TORSO_BELLY");
        Mesh diBellyMesh = diBelly.GetComponent<MeshFilter>().sharedMesh;
        MeshRenderer edHips = Part("Ed", "KJELLA_HIPS_BUTT");

        UnityEngine.Object.Destroy(host.Players["Cy"].gameObject);
        UnityEngine.Object.Destroy(diBelly.gameObject);
        edHips.transform.SetParent(new GameObject("elsewhere").transform, false);
        Do("suit Ann 2", "leave Bo");

        Assert.All(Parts("Ann"), p => Assert.Equal("KJELLA3_FAT", p.sharedMaterial.name));
        Assert.Equal(2, Parts("Ann").Length);
        Assert.Empty(Parts("Bo"));
        Assert.All(ann.Concat(bo).Concat(cy).Append(diBellyMesh), m => Assert.True(m == null));
        Assert.Equal(2, Parts("Di").Length);
        Assert.True(edHips == null);
        Assert.Equal(2, Parts("Ed").Length);
    }

    [Fact]
    public void Rounds_NewRoundEndOfRoundAndUnloadResetEverything()
    {
        Do("round KJELLA,KJELLA2", "join Ann 1");
        Material white = Part("Ann", "KJELLA_HIPS_BUTT").sharedMaterial;
        Mesh[] first = Meshes("Ann");

        Do("round KJELLA2,KJELLA");
        Assert.True(white == null);
        Assert.All(first, m => Assert.True(m == null));
        Material yellow = Part("Ann", "KJELLA_HIPS_BUTT").sharedMaterial;
        Assert.Equal("KJELLA1_FAT", yellow.name);

        Mesh[] second = Meshes("Ann");
        Do("endround");
        Assert.Empty(Parts("Ann"));
        Assert.True(yellow == null);
        Assert.All(second, m => Assert.True(m == null));

        Do("round Orange,KJELLA");
        Assert.Equal(2, Parts("Ann").Length);
        Material last = Part("Ann", "KJELLA_HIPS_BUTT").sharedMaterial;
        host.Quit();
        Assert.Empty(Parts("Ann"));
        Assert.True(last == null);
    }
}

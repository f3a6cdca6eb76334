/*
 * Adds two generated meshes, a belly and a hips shape, to every controlled player wearing the
 * unlockable named "KJELLA", attached under a spine bone of the player's LOD1 skinned mesh. Update
 * polls four times a second: it finds the suit's index, builds parts for wearers without a healthy
 * pair and removes parts from anyone no longer wearing it. partsByPlayer and meshByPart record
 * what was created, so RemoveKjellaBody can destroy both GameObjects and meshes. A new or vanished
 * StartOfRound instance triggers ResetForNewRound, which drops all parts, the shared materials and
 * textures, and the cached suit index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;

namespace ZalnoRix
{
    [BepInPlugin("no.valmeno.zalnorix", "ZalnoRix", "2.2.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Index into the round's unlockables list, compared against each player's currentSuitID;
        /// -1 means not found yet, and Update retries the lookup on every poll until it succeeds.
        /// </summary>
        private int kjellaSuitID = -1;
        /// <summary>
        /// Real-time timestamp before which Update returns at once.
        /// </summary>
        private float nextCheck;
        private StartOfRound currentRound;

        /// <summary>
        /// Each list is expected to hold exactly the belly and the hips part; Update treats any
        /// other count as broken and rebuilds.
        /// </summary>
        private readonly Dictionary<PlayerControllerB, List<GameObject>> partsByPlayer =
            new Dictionary<PlayerControllerB, List<GameObject>>();

        /// <summary>
        /// Generated meshes keyed by the part that shows them, so they can be destroyed along with
        /// it.
        /// </summary>
        private readonly Dictionary<GameObject, Mesh> meshByPart = new Dictionary<GameObject, Mesh>();

        /// <summary>
        /// Target of CreatePart, which files each new part under this player's list; it is set only
        /// while CreateKjellaBody builds and is cleared in its finally block.
        /// </summary>
        private PlayerControllerB playerBeingBuilt;

        /// <summary>
        /// Created lazily on the first build after a reset and shared by all players' parts, so
        /// they are destroyed only in ResetForNewRound.
        /// </summary>
        private Material kjellaFatMaterial;
        private Material bellyMaterial;
        private Texture2D yellowTexture;
        private Texture2D bellyTexture;

        private void Awake()
        {
            Logger.LogInfo("ZalnoRix 2.2.0 - rounded KJELLA hips");
        }

        private void Update()
        {
            // realtimeSinceStartup ignores timeScale, so polling keeps running while the game is
            // paused. For example, a check at 10.0 sets nextCheck to 10.25, and frames before that
            // return here.
            if (Time.realtimeSinceStartup < nextCheck)
                return;

            nextCheck = Time.realtimeSinceStartup + 0.25f;

            StartOfRound round = StartOfRound.Instance;

            if (round == null)
            {
                // Resets only once after the round disappears, because the reset clears
                // currentRound. The round it holds is destroyed and compares equal to null, so
                // only the reference is tested.
                if ((object)currentRound != null)
                    ResetForNewRound();

                return;
            }

            // Resetting on a new instance also clears kjellaSuitID, so the index is looked up
            // again in the new round's list.
            if (round != currentRound)
            {
                ResetForNewRound();
                currentRound = round;
            }

            if (kjellaSuitID < 0)
                FindKjellaSuit();

            if (kjellaSuitID < 0)
                return;

            PlayerControllerB[] players = round.allPlayerScripts;
            if (players == null)
                return;

            // Wearers seen in this poll; anything tracked but not in this set is removed after the
            // loop.
            HashSet<PlayerControllerB> activePlayers = new HashSet<PlayerControllerB>();

            foreach (PlayerControllerB player in players)
            {
                if (player == null || !player.isPlayerControlled)
                    continue;

                if (player.currentSuitID != kjellaSuitID)
                    continue;

                activePlayers.Add(player);

                if (partsByPlayer.TryGetValue(player, out List<GameObject> parts))
                {
                    // A body counts as healthy only with both parts alive and still somewhere
                    // under the player's transform; otherwise the whole body is removed and
                    // rebuilt, not patched.
                    bool healthy = parts.Count == 2;

                    if (healthy)
                    {
                        foreach (GameObject part in parts)
                        {
                            if (part == null || !part.transform.IsChildOf(player.transform))
                            {
                                healthy = false;
                                break;
                            }
                        }
                    }

                    if (healthy)
                        continue;

                    RemoveKjellaBody(player);
                }

                // Reached both for a first-time wearer and after an unhealthy body was removed.
                CreateKjellaBody(player);
            }

            // Removals are collected first because RemoveKjellaBody changes partsByPlayer, which
            // cannot be modified while its keys are enumerated.
            List<PlayerControllerB> toRemove = new List<PlayerControllerB>();

            foreach (PlayerControllerB tracked in partsByPlayer.Keys)
            {
                // Unity's null check also catches players whose objects were destroyed but whose
                // keys remain.
                if (tracked == null || !activePlayers.Contains(tracked))
                    toRemove.Add(tracked);
            }

            foreach (PlayerControllerB player in toRemove)
                RemoveKjellaBody(player);
        }

        /// <summary>
        /// Prefers spine.002, then spine.001, then spine as the parent bone. If LOD1 or every bone
        /// is missing, nothing is registered and the next poll tries again.
        /// </summary>
        private void CreateKjellaBody(PlayerControllerB player)
        {
            SkinnedMeshRenderer lod1 = FindLOD1(player);
            if (lod1 == null)
                return;

            Transform torso =
                FindBone(lod1, "spine.002") ??
                FindBone(lod1, "spine.001") ??
                FindBone(lod1, "spine");

            if (torso == null)
                return;

            // CreateFatMaterial leaves the field null when LOD1 has no shared material, and this
            // returns before any entry is added.
            if (kjellaFatMaterial == null)
            {
                CreateFatMaterial(lod1);

                if (kjellaFatMaterial == null)
                    return;

                // Only runs right after the fat material is made, because the belly material is
                // copied from it. If the texture file is missing, the belly uses the fat material
                // until the next reset.
                CreateBellyMaterial();
            }

            // Must be set before CreatePart runs; the fresh list replaces any earlier entry for
            // this player.
            playerBeingBuilt = player;
            partsByPlayer[player] = new List<GameObject>();

            try
            {
                CreateTorsoBelly(torso);
                CreateHipsButt(torso);

                Logger.LogInfo("KJELLA kropp opprettet for spiller: " + player.playerUsername);
            }
            catch (Exception exception)
            {
                Logger.LogError("KJELLA kropp: " + exception);
                // Destroys whichever part was already made and drops the entry, so the player is
                // rebuilt from scratch on a later poll.
                RemoveKjellaBody(player);
            }
            finally
            {
                playerBeingBuilt = null;
            }
        }

        private void CreateTorsoBelly(Transform torso)
        {
            GameObject part = CreatePart("KJELLA_TORSO_BELLY", torso);

            // Offset in the torso bone's local space, because CreatePart keeps local coordinates
            // when parenting.
            part.transform.localPosition = new Vector3(0.000f, 0.015f, -0.015f);

            // Registered in meshByPart so RemoveKjellaBody can destroy the mesh later.
            part.AddComponent<MeshFilter>().sharedMesh = meshByPart[part] = CreateTorsoBellyMesh();

            MeshRenderer renderer = part.AddComponent<MeshRenderer>();

            renderer.sharedMaterial = bellyMaterial != null
                ? bellyMaterial
                : kjellaFatMaterial;

            renderer.shadowCastingMode = ShadowCastingMode.On;
            renderer.receiveShadows = true;
        }

        private Mesh CreateTorsoBellyMesh()
        {
            // Each ring: height, width, depth on the negative side, bulge on the positive side.
            float[,] rings =
            {
                { 0.360f, 0.270f, 0.18f, 0.17f },
                { 0.310f, 0.290f, 0.19f, 0.20f },
                { 0.260f, 0.310f, 0.20f, 0.24f },
                { 0.210f, 0.325f, 0.21f, 0.28f },
                { 0.160f, 0.340f, 0.22f, 0.32f },
                { 0.110f, 0.350f, 0.23f, 0.36f },
                { 0.060f, 0.360f, 0.24f, 0.39f },
                { 0.010f, 0.365f, 0.25f, 0.42f },
                { -0.040f, 0.370f, 0.25f, 0.44f },
                { -0.090f, 0.372f, 0.25f, 0.44f },
                { -0.140f, 0.370f, 0.24f, 0.43f },
                { -0.190f, 0.365f, 0.23f, 0.42f },
                { -0.240f, 0.355f, 0.22f, 0.41f },
                { -0.290f, 0.345f, 0.21f, 0.39f },
                { -0.340f, 0.338f, 0.20f, 0.37f },
                { -0.390f, 0.330f, 0.19f, 0.34f },
                { -0.440f, 0.315f, 0.18f, 0.31f },
                { -0.480f, 0.295f, 0.17f, 0.27f },
                { -0.515f, 0.270f, 0.15f, 0.23f },
                { -0.540f, 0.235f, 0.13f, 0.18f },
                { -0.555f, 0.190f, 0.10f, 0.13f }
            };

            // 21 rings of 48 vertices give 1008 ring vertices; the two cap centres added later
            // become indices 1008 and 1009.
            int ringCount = rings.GetLength(0);

            List<Vector3> v = new List<Vector3>();
            List<int> t = new List<int>();
            List<Vector2> uv = new List<Vector2>();

            for (int ring = 0; ring < ringCount; ring++)
            {
                float ringY = rings[ring, 0];
                float halfWidth = rings[ring, 1];
                float backDepth = rings[ring, 2];
                float frontDepth = rings[ring, 3];

                for (int i = 0; i < 48; i++)
                {
                    // Steps of 7.5 degrees. At i = 12 the angle is a quarter turn, side = 1 and z
                    // = frontDepth; at i = 36 side = -1 and z = -backDepth.
                    float angle = i / 48f * Mathf.PI * 2f;
                    float side = Mathf.Sin(angle);

                    float x = Mathf.Cos(angle) * halfWidth;
                    float y = ringY;
                    float z;

                    // Pow with a fractional exponent needs a non-negative base, so the sides are
                    // handled apart. An exponent below 1 fills the curve out: at side = 0.5 the
                    // front gets about 0.58 of frontDepth instead of 0.5.
                    if (side >= 0f)
                    {
                        // Better stomach/sides dome.
                        z = Mathf.Pow(side, 0.78f) * frontDepth;

                        // Extra stomach projection at the KJELLA-suit belly area.
                        if (ringY <= -0.12f && ringY >= -0.50f)
                        {
                            // Worked example: at ringY = -0.31, zoneMask = 0.5 and center = 1. At
                            // the very front, where side = 1, the vertex drops 0.07 and moves out
                            // 0.01. The extra shift fades to zero at both edges of the zone and
                            // toward the sides.
                            float zoneMask = Mathf.InverseLerp(-0.12f, -0.50f, ringY);
                            float center = Mathf.Max(0f, Mathf.Sin(zoneMask * Mathf.PI));
                            float frontGate = Mathf.Pow(side, 3.4f);

                            y -= center * frontGate * 0.070f;
                            z += center * frontGate * 0.010f;
                        }
                    }
                    else
                    {
                        // The rear side follows the plain sine, giving an elliptical back.
                        z = side * backDepth;
                    }

                    v.Add(new Vector3(x, y, z));

                    // The front half, i = 0 to 24, spans the texture from u = 1 to u = 0 with the
                    // centre front at 0.5; every rear vertex samples the single column at u = 0.5.
                    float u = i <= (48 / 2) ? (1f - 2f * i / 48f) : 0.5f;
                    // v runs from 1 on the top ring to 0 on the bottom ring, over 20 steps.
                    float vv = 1f - (float)ring / (ringCount - 1);
                    uv.Add(new Vector2(u, vv));
                }
            }

            ConnectRings(t, ringCount, 48);
            // Caps go after all ring vertices, so ring indices stay ring * 48 + i; the positive
            // offsets set both cap centres slightly forward.
            CloseRingMesh(v, t, uv, rings, ringCount, 48, 0.010f, 0.025f);

            return FinishMesh("KJELLA_TORSO_BELLY_218", v, t, uv);
        }

        private void CreateHipsButt(Transform torso)
        {
            GameObject part = CreatePart("KJELLA_HIPS_BUTT", torso);

            // Its rings span y = -0.05 to -0.45 in bone space, inside the belly's range of 0.375
            // to -0.54, so the two shapes overlap.
            part.transform.localPosition = new Vector3(0.000f, -0.190f, -0.015f);

            part.AddComponent<MeshFilter>().sharedMesh = meshByPart[part] = CreateHipsButtMesh();
            SetupRenderer(part.AddComponent<MeshRenderer>());
        }

        /// <summary>
        /// Same layout as the belly, but the depth columns swap sides. Here the negative-z side is
        /// the rounded rear, and it is pushed out a little more between ringY = 0.08 and
        /// ringY = -0.22.
        /// </summary>
        private Mesh CreateHipsButtMesh()
        {
            // 11 rings with the same four columns; here column 2 is the positive-z depth and
            // column 3 the rounded rear.
            float[,] rings =
            {
                { 0.240f, 0.310f, 0.10f, 0.23f },
                { 0.190f, 0.335f, 0.10f, 0.29f },
                { 0.140f, 0.355f, 0.10f, 0.35f },
                { 0.090f, 0.370f, 0.10f, 0.41f },
                { 0.040f, 0.385f, 0.10f, 0.45f },
                { -0.010f, 0.390f, 0.095f, 0.48f },
                { -0.060f, 0.392f, 0.090f, 0.49f },
                { -0.110f, 0.390f, 0.085f, 0.48f },
                { -0.160f, 0.375f, 0.080f, 0.45f },
                { -0.210f, 0.355f, 0.075f, 0.39f },
                { -0.260f, 0.335f, 0.070f, 0.31f }
            };

            int ringCount = rings.GetLength(0);

            List<Vector3> v = new List<Vector3>();
            List<int> t = new List<int>();
            List<Vector2> uv = new List<Vector2>();

            for (int ring = 0; ring < ringCount; ring++)
            {
                float ringY = rings[ring, 0];
                float halfWidth = rings[ring, 1];
                float frontDepth = rings[ring, 2];
                float backDepth = rings[ring, 3];

                for (int i = 0; i < 48; i++)
                {
                    float angle = i / 48f * Mathf.PI * 2f;
                    float side = Mathf.Sin(angle);

                    float x = Mathf.Cos(angle) * halfWidth;
                    float z;

                    if (side >= 0f)
                    {
                        z = Mathf.Pow(side, 0.90f) * frontDepth;
                    }
                    else
                    {
                        // The smaller exponent makes the rear fuller than the front: at side =
                        // -0.5 the depth reaches about 0.67 of backDepth.
                        z = -Mathf.Pow(-side, 0.58f) * backDepth;

                        if (ringY <= 0.08f && ringY >= -0.22f)
                        {
                            float zoneMask = Mathf.InverseLerp(0.08f, -0.22f, ringY);
                            float center = Mathf.Max(0f, Mathf.Sin(zoneMask * Mathf.PI));
                            // The push is greatest, 0.008, at the very rear of the ring at ringY =
                            // -0.07, where zoneMask is 0.5.
                            z -= center * Mathf.Pow(-side, 1.4f) * 0.008f;
                        }
                    }

                    v.Add(new Vector3(x, ringY, z));
                    // Plain cylindrical mapping, with v running from 0 at the top ring to 1 at the
                    // bottom, the reverse of the belly.
                    uv.Add(new Vector2(i / 48f, (float)ring / (ringCount - 1)));
                }
            }

            ConnectRings(t, ringCount, 48);
            // Negative offsets set the cap centres toward the rear instead of the front.
            CloseRingMesh(v, t, uv, rings, ringCount, 48, -0.010f, -0.020f);

            return FinishMesh("KJELLA_HIPS_BUTT_ROUNDED", v, t, uv);
        }

        private void CreateBellyMaterial()
        {
            // The texture is read from the folder that holds this plugin's assembly.
            string pluginDirectory = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            string texturePath = Path.Combine(pluginDirectory, "KjellaBelly.png");

            if (!File.Exists(texturePath))
            {
                Logger.LogWarning("Mangler KjellaBelly.png: " + texturePath);
                return;
            }

            try
            {
                // A 2x2 placeholder; LoadImage resizes the texture to match the decoded image.
                bellyTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);

                if (!bellyTexture.LoadImage(File.ReadAllBytes(texturePath)))
                {
                    Logger.LogError("Kunne ikke laste KjellaBelly.png");
                    Destroy(bellyTexture);
                    bellyTexture = null;
                    return;
                }

                // Clamp keeps UVs at 0 and 1 from picking up pixels from the opposite edge.
                bellyTexture.wrapMode = TextureWrapMode.Clamp;

                // Copying the fat material keeps its shader and white tint, so only the texture
                // differs between the two materials.
                bellyMaterial = new Material(kjellaFatMaterial);
                bellyMaterial.name = "KJELLA_STYLIZED_BELLY";

                // Covers the main texture names used by the built-in, URP and HDRP shaders;
                // properties the shader lacks are skipped.
                foreach (string property in new[] { "_MainTex", "_BaseMap", "_BaseColorMap" })
                {
                    if (bellyMaterial.HasProperty(property))
                        bellyMaterial.SetTexture(property, bellyTexture);
                }

                Logger.LogInfo("KJELLA magetekstur lastet");
            }
            catch (Exception exception)
            {
                Logger.LogError("KJELLA teksturfeil: " + exception);
            }
        }

        /// <summary>
        /// Normals are recalculated after the triangles are set, and tangents after that, since
        /// tangents are derived from normals and UVs.
        /// </summary>
        private static Mesh FinishMesh(
            string name,
            List<Vector3> vertices,
            List<int> triangles,
            List<Vector2> uvs)
        {
            Mesh mesh = new Mesh();
            mesh.name = name;
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.SetUVs(0, uvs);
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Builds two triangles per quad between neighbouring rings. The modulo closes each ring:
        /// with 48 segments, i = 47 on ring 0 gives a = 47, b = 0, c = 95, d = 48.
        /// </summary>
        private static void ConnectRings(List<int> triangles, int ringCount, int segments)
        {
            for (int ring = 0; ring < ringCount - 1; ring++)
            {
                for (int i = 0; i < segments; i++)
                {
                    int nextI = (i + 1) % segments;

                    int a = ring * segments + i;
                    int b = ring * segments + nextI;
                    int c = (ring + 1) * segments + i;
                    int d = (ring + 1) * segments + nextI;

                    triangles.Add(a);
                    triangles.Add(b);
                    triangles.Add(c);

                    triangles.Add(b);
                    triangles.Add(d);
                    triangles.Add(c);
                }
            }
        }

        /// <summary>
        /// Fans each open end to a centre vertex set a little beyond it, 0.012 above the top ring
        /// and 0.018 below the bottom ring, so the caps dome slightly. The two fans wind in
        /// opposite orders so both face outward; with 21 rings the bottom ring starts at index 960.
        /// </summary>
        private static void CloseRingMesh(
            List<Vector3> vertices,
            List<int> triangles,
            List<Vector2> uvs,
            float[,] rings,
            int ringCount,
            int segments,
            float topZ,
            float bottomZ)
        {
            int topCenter = vertices.Count;
            vertices.Add(new Vector3(0f, rings[0, 0] + 0.012f, topZ));
            uvs.Add(new Vector2(0.5f, 1f));

            for (int i = 0; i < segments; i++)
            {
                int next = (i + 1) % segments;
                triangles.Add(topCenter);
                triangles.Add(next);
                triangles.Add(i);
            }

            int bottomCenter = vertices.Count;
            int lastRing = (ringCount - 1) * segments;

            vertices.Add(new Vector3(0f, rings[ringCount - 1, 0] - 0.018f, bottomZ));
            uvs.Add(new Vector2(0.5f, 0f));

            for (int i = 0; i < segments; i++)
            {
                int next = (i + 1) % segments;
                triangles.Add(bottomCenter);
                triangles.Add(lastRing + i);
                triangles.Add(lastRing + next);
            }
        }

        /// <summary>
        /// Needs playerBeingBuilt to be a key in partsByPlayer already, or the lookup throws.
        /// Passing false keeps the local transform, so positions set afterwards are relative to the
        /// bone.
        /// </summary>
        private GameObject CreatePart(string name, Transform parent)
        {
            GameObject part = new GameObject(name);
            part.transform.SetParent(parent, false);
            partsByPlayer[playerBeingBuilt].Add(part);
            return part;
        }

        /// <summary>
        /// Used only by the hips part; the belly sets its renderer inline so it can choose the
        /// belly material.
        /// </summary>
        private void SetupRenderer(MeshRenderer renderer)
        {
            renderer.sharedMaterial = kjellaFatMaterial;
            renderer.shadowCastingMode = ShadowCastingMode.On;
            renderer.receiveShadows = true;
        }

        /// <summary>
        /// Copies LOD1's material so the parts use the player's shader, then replaces its main
        /// texture with a solid 2x2 yellow and sets the tint to white, so the yellow shows
        /// unchanged.
        /// </summary>
        private void CreateFatMaterial(SkinnedMeshRenderer lod1)
        {
            if (lod1.sharedMaterial == null)
                return;

            kjellaFatMaterial = new Material(lod1.sharedMaterial);
            kjellaFatMaterial.name = "KJELLA_SOLID_YELLOW";

            Color yellow = new Color(1f, 0.92f, 0f, 1f);

            yellowTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            yellowTexture.SetPixels(new[] { yellow, yellow, yellow, yellow });
            yellowTexture.Apply();

            foreach (string property in new[] { "_MainTex", "_BaseMap", "_BaseColorMap" })
            {
                if (kjellaFatMaterial.HasProperty(property))
                    kjellaFatMaterial.SetTexture(property, yellowTexture);
            }

            foreach (string colorProperty in new[] { "_Color", "_BaseColor" })
            {
                if (kjellaFatMaterial.HasProperty(colorProperty))
                    kjellaFatMaterial.SetColor(colorProperty, Color.white);
            }
        }

        private static SkinnedMeshRenderer FindLOD1(PlayerControllerB player)
        {
            // Passing true includes inactive children, so LOD1 is found even while it is hidden.
            foreach (SkinnedMeshRenderer renderer in player.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (renderer.name == "LOD1")
                    return renderer;
            }

            return null;
        }

        /// <summary>
        /// Matches case-insensitively and skips empty bone slots; the first match wins.
        /// </summary>
        private static Transform FindBone(SkinnedMeshRenderer renderer, string name)
        {
            foreach (Transform bone in renderer.bones)
            {
                if (bone != null &&
                    string.Equals(bone.name, name, StringComparison.OrdinalIgnoreCase))
                    return bone;
            }

            return null;
        }

        /// <summary>
        /// Only called from Update after StartOfRound.Instance was checked for null. The name is
        /// trimmed and compared case-insensitively, and the first match's list position becomes the
        /// suit ID.
        /// </summary>
        private void FindKjellaSuit()
        {
            if (StartOfRound.Instance.unlockablesList == null)
                return;

            var unlockables = StartOfRound.Instance.unlockablesList.unlockables;

            for (int i = 0; i < unlockables.Count; i++)
            {
                var unlockable = unlockables[i];

                if (unlockable == null)
                    continue;

                if (!string.Equals(
                    unlockable.unlockableName?.Trim(),
                    "KJELLA",
                    StringComparison.OrdinalIgnoreCase))
                    continue;

                kjellaSuitID = i;
                Logger.LogInfo("KJELLA ID=" + i);
                return;
            }
        }

        private void RemoveKjellaBody(PlayerControllerB player)
        {
            if (!partsByPlayer.TryGetValue(player, out List<GameObject> parts))
                return;

            foreach (GameObject part in parts)
            {
                // Each part owns its own generated mesh, and destroying the GameObject does not
                // free it. The mesh is kept beside the part, so it is destroyed even when the part
                // already went with its player. The shared materials are kept until a reset.
                if (meshByPart.TryGetValue(part, out Mesh mesh))
                {
                    Destroy(mesh);
                    meshByPart.Remove(part);
                }

                // The mesh above is released first, so a part destroyed with its player still has
                // its mesh freed.
                if (part == null)
                    continue;

                Destroy(part);
            }

            // Dropping the entry lets the next Update build this player again if they still wear
            // the suit.
            partsByPlayer.Remove(player);
        }

        private void ResetForNewRound()
        {
            // Copies the keys because RemoveKjellaBody removes entries from partsByPlayer.
            List<PlayerControllerB> players =
                new List<PlayerControllerB>(partsByPlayer.Keys);

            foreach (PlayerControllerB player in players)
                RemoveKjellaBody(player);

            // Shared materials and textures are destroyed only after every part using them is
            // gone.
            if (kjellaFatMaterial != null) Destroy(kjellaFatMaterial);
            if (yellowTexture != null) Destroy(yellowTexture);
            if (bellyMaterial != null) Destroy(bellyMaterial);
            if (bellyTexture != null) Destroy(bellyTexture);

            kjellaFatMaterial = null;
            yellowTexture = null;
            bellyMaterial = null;
            bellyTexture = null;
            playerBeingBuilt = null;

            kjellaSuitID = -1;
            // Clearing this lets Update store the next instance, and it stops a second reset while
            // no round exists.
            currentRound = null;
        }

        /// <summary>
        /// Frees every generated object when the plugin itself is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            ResetForNewRound();
        }
    }
}

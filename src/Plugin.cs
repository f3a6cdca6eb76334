/*
 * Builds two generated meshes, one for the torso and one for the hips, and attaches them to the
 * spine bone of every controlled player whose current suit is an unlockable named KJELLA, KJELLA1,
 * KJELLA2 or KJELLA3. Update polls every quarter second. It follows the current round object, maps
 * suit names to variant numbers, builds parts for new wearers and removes them from players who
 * changed suit or left. A build goes through CreateKjellaBody, which sets playerBeingBuilt and
 * lookBeingBuilt so that CreatePart and the renderer setup know which list and materials to use;
 * those fields hold values only during that call. Materials and textures are made once per variant
 * and cached until the round changes or the plugin is destroyed, when everything created here is
 * destroyed.
 */
using BepInEx;
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace ZalnoRix
{
    [BepInPlugin("no.valmeno.zalnorix", "ZalnoRix", "2.2.1")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Real-time timestamp before which Update does nothing; realtimeSinceStartup keeps the
        /// quarter-second poll independent of Time.timeScale.
        /// </summary>
        private float nextCheck;
        private StartOfRound currentRound;
        /// <summary>
        /// Set only inside CreateKjellaBody for the length of one build and cleared in its finally
        /// block; CreatePart uses it to pick the list a new part joins, so CreatePart works only
        /// during a build.
        /// </summary>
        private PlayerControllerB playerBeingBuilt;
        /// <summary>
        /// Materials for the player being built, read by CreateTorsoBelly and SetupRenderer; it has
        /// the same lifetime as playerBeingBuilt.
        /// </summary>
        private VariantLook lookBeingBuilt;
        /// <summary>
        /// Maps an index in the round's unlockables list to variant 1, 2 or 3; Update matches
        /// player.currentSuitID against these keys, so a suit ID is treated as an unlockables
        /// index.
        /// </summary>
        private Dictionary<int, int> kjellaSuitVariants = new Dictionary<int, int>();
        /// <summary>
        /// Parts created for each player; Update treats an entry as current only when it holds
        /// exactly two live parts under that player.
        /// </summary>
        private Dictionary<PlayerControllerB, List<GameObject>> partsByPlayer = new Dictionary<PlayerControllerB, List<GameObject>>();
        /// <summary>
        /// Suit ID the player's parts were built for, written only after both parts succeed; a
        /// missing or different value makes Update rebuild.
        /// </summary>
        private Dictionary<PlayerControllerB, int> builtSuitId = new Dictionary<PlayerControllerB, int>();
        /// <summary>
        /// Generated mesh for each part, kept so that RemoveKjellaBody can destroy it.
        /// </summary>
        private Dictionary<GameObject, Mesh> meshByPart = new Dictionary<GameObject, Mesh>();
        /// <summary>
        /// Materials per variant number, created from the first wearer's LOD1 material and reused
        /// for every later wearer of that variant until ResetForNewRound.
        /// </summary>
        private Dictionary<int, VariantLook> looksByVariant = new Dictionary<int, VariantLook>();
        /// <summary>
        /// Fat and FlatTexture are set whenever a look exists; Belly is null when the variant's PNG
        /// is missing or unreadable, and the torso then falls back to Fat.
        /// </summary>
        private sealed class VariantLook
        {
            public Material Fat;
            public Material Belly;
            public Texture2D FlatTexture;
            public Texture2D BellyTexture;
        }
        void Awake()
        {
            Logger.LogInfo("ZalnoRix 2.2.1 - KJELLA1/2/3 variants, unchanged rounded body");
        }

        /// <summary>
        /// Polls at most four times a second. The suit map is rescanned while it holds fewer than
        /// three entries, so suits that appear in the list later are picked up on a later tick.
        /// </summary>
        void Update()
        {
            if (Time.realtimeSinceStartup < nextCheck) return;
            nextCheck = Time.realtimeSinceStartup + 0.25f;

            StartOfRound round = StartOfRound.Instance;
            if (round == null)
            {
                // ResetForNewRound nulls currentRound, so this teardown runs only once after the
                // round object goes away. The round it holds is destroyed and compares equal to
                // null, so only the reference is tested.
                if ((object)currentRound != null) ResetForNewRound();
                return;
            }

            // Also true on the first tick, when currentRound is null, and the reset then clears
            // state that is already empty. A new StartOfRound instance triggers a full reset of
            // parts, materials and the suit map.
            if (round != currentRound)
            {
                ResetForNewRound();
                currentRound = round;
            }

            // FindKjellaSuits clears and refills the map, so each call replaces earlier results;
            // once three variants are found the scans stop.
            if (kjellaSuitVariants.Count < 3)
                FindKjellaSuits();
            
            if (kjellaSuitVariants.Count == 0) return;
            if (round.allPlayerScripts == null) return;

            // Every player that passes the checks below this tick; players with parts who are not
            // in it are removed after the loop.
            HashSet<PlayerControllerB> activeKjella = new HashSet<PlayerControllerB>();
            foreach (PlayerControllerB player in round.allPlayerScripts)
            {
                if (player == null || !player.isPlayerControlled)
                    continue;

                if (!kjellaSuitVariants.TryGetValue(player.currentSuitID, out _))
                    continue;

                activeKjella.Add(player);

                // A player who already has parts keeps them only if there are exactly the two that
                // CreateKjellaBody makes, they were built for the suit worn now (so switching
                // between variants rebuilds), and each part is still alive under the player's
                // transform.
                if (partsByPlayer.TryGetValue(player, out List<GameObject> existing))
                {
                    bool stillValid = existing.Count == 2 &&
                        builtSuitId.TryGetValue(player, out int oldSuit) &&
                        oldSuit == player.currentSuitID;

                    if (stillValid)
                    {
                        foreach (GameObject part in existing)
                        {
                            if (part == null || !part.transform.IsChildOf(player.transform))
                            {
                                stillValid = false;
                                break;
                            }
                        }
                    }

                    if (stillValid)
                        continue;

                    RemoveKjellaBody(player);
                }

                // Reached for new wearers and after invalid parts were removed. CreateKjellaBody
                // may return without building, for example before LOD1 or the spine bones exist,
                // and is then tried again on the next tick.
                CreateKjellaBody(player);
            }

            // Gathered first because RemoveKjellaBody removes keys from partsByPlayer, which
            // cannot change while it is enumerated. A destroyed player compares equal to null and
            // is removed too.
            List<PlayerControllerB> stalePlayers = new List<PlayerControllerB>();
            foreach (PlayerControllerB player in partsByPlayer.Keys)
            {
                if (player == null || !activeKjella.Contains(player))
                    stalePlayers.Add(player);
            }
            foreach (PlayerControllerB player in stalePlayers)
                RemoveKjellaBody(player);
        }

        /// <summary>
        /// Parts hang on the first spine bone found, trying spine.002, then spine.001, then spine,
        /// so they follow that bone's animation.
        /// </summary>
        void CreateKjellaBody(PlayerControllerB player)
        {
            SkinnedMeshRenderer lod1 = FindLOD1(player);
            if (lod1 == null) return;

            Transform torso =
                FindBone(lod1, "spine.002") ??
                FindBone(lod1, "spine.001") ??
                FindBone(lod1, "spine");
            if (torso == null) return;

            if (!kjellaSuitVariants.TryGetValue(player.currentSuitID, out int variant))
                return;

            // A null look happens only when LOD1 has no material; it is not cached, so the next
            // attempt tries again.
            if (!looksByVariant.TryGetValue(variant, out VariantLook look))
            {
                look = CreateMaterials(lod1, variant);
                if (look == null) return;
                looksByVariant[variant] = look;
            }

            lookBeingBuilt = look;
            playerBeingBuilt = player;
            // The list must exist before CreateTorsoBelly and CreateHipsButt run, because
            // CreatePart appends to it.
            partsByPlayer[player] = new List<GameObject>();

            try
            {
                CreateTorsoBelly(torso);
                CreateHipsButt(torso);
                // Recorded only after both parts are made, so a throw leaves no suit ID and the
                // catch removes any partial parts.
                builtSuitId[player] = player.currentSuitID;
                Logger.LogInfo("KJELLA" + variant + " kropp opprettet for spiller: " + player.playerUsername);
            }
            catch (Exception e)
            {
                Logger.LogError("KJELLA kropp: " + e);
                RemoveKjellaBody(player);
            }
            finally
            {
                // Cleared whether or not the build threw, so no later call sees this player's
                // build state.
                playerBeingBuilt = null;
                lookBeingBuilt = null;
            }
        }

        void CreateTorsoBelly(Transform torso)
        {
            GameObject obj = CreatePart("KJELLA_TORSO_BELLY", torso);
            // Offsets are in the torso bone's local space; the hips part uses the same Z offset
            // with Y at -0.19.
            obj.transform.localPosition = new Vector3(0f, 0.015f, -0.015f);
            obj.AddComponent<MeshFilter>().sharedMesh = meshByPart[obj] = CreateTorsoBellyMesh();
            MeshRenderer r = obj.AddComponent<MeshRenderer>();
            // Uses the textured belly material when the PNG loaded, otherwise the flat-colour
            // material shared with the hips.
            r.sharedMaterial = lookBeingBuilt.Belly != null ? lookBeingBuilt.Belly : lookBeingBuilt.Fat;
            r.shadowCastingMode = ShadowCastingMode.On;
            r.receiveShadows = true;
        }

        Mesh CreateTorsoBellyMesh()
        {
            // Each row is one horizontal ring: Y, half width on X, depth on the negative-Z side,
            // depth on the positive-Z side. The positive-Z depth grows from 0.17 at the top to
            // 0.44 near Y -0.09 and narrows again toward the bottom.
            float[,] rings = new float[,]
            {
                { 0.36f, 0.27f, 0.18f, 0.17f },
                { 0.31f, 0.29f, 0.19f, 0.20f },
                { 0.26f, 0.31f, 0.20f, 0.24f },
                { 0.21f, 0.325f, 0.21f, 0.28f },
                { 0.16f, 0.34f, 0.22f, 0.32f },
                { 0.11f, 0.35f, 0.23f, 0.36f },
                { 0.06f, 0.36f, 0.24f, 0.39f },
                { 0.01f, 0.365f, 0.25f, 0.42f },
                { -0.04f, 0.37f, 0.25f, 0.44f },
                { -0.09f, 0.372f, 0.25f, 0.44f },
                { -0.14f, 0.37f, 0.24f, 0.43f },
                { -0.19f, 0.365f, 0.23f, 0.42f },
                { -0.24f, 0.355f, 0.22f, 0.41f },
                { -0.29f, 0.345f, 0.21f, 0.39f },
                { -0.34f, 0.338f, 0.20f, 0.37f },
                { -0.39f, 0.33f, 0.19f, 0.34f },
                { -0.44f, 0.315f, 0.18f, 0.31f },
                { -0.48f, 0.295f, 0.17f, 0.27f },
                { -0.515f, 0.27f, 0.15f, 0.23f },
                { -0.54f, 0.235f, 0.13f, 0.18f },
                { -0.555f, 0.19f, 0.10f, 0.13f }
            };

            int count = rings.GetLength(0);
            // 48 vertices per ring at 7.5-degree steps; 21 rings give 1008 ring vertices, and
            // CloseRingMesh adds two centres.
            int segments = 48;
            List<Vector3> v = new List<Vector3>();
            List<int> t = new List<int>();
            List<Vector2> uv = new List<Vector2>();

            for (int j = 0; j < count; j++)
            {
                float ringY = rings[j, 0];
                float halfWidth = rings[j, 1];
                float backDepth = rings[j, 2];
                float frontDepth = rings[j, 3];

                for (int i = 0; i < segments; i++)
                {
                    // Angle 0 lies on +X, 90 degrees on +Z, 180 on -X and 270 on -Z.
                    float angle = (float)i / segments * Mathf.PI * 2f;
                    float sinAngle = Mathf.Sin(angle);
                    float x = Mathf.Cos(angle) * halfWidth;
                    float y = ringY;
                    float z;

                    if (sinAngle >= 0f)
                    {
                        // An exponent below 1 fills out the positive-Z side beyond a plain
                        // half-ellipse. At 90 degrees sin is 1, so z equals column 3, e.g.
                        // 0.44 for the ring at Y -0.09.
                        z = Mathf.Pow(sinAngle, 0.78f) * frontDepth;

                        // The weight, center, is sin(pi * zoneMask) over Y -0.12 to -0.50,
                        // peaking at Y -0.31. There, at 90 degrees, the ring point drops 0.07 to
                        // Y -0.38 and moves 0.01 further out on Z.
                        if (ringY <= -0.12f && ringY >= -0.50f)
                        {
                            float zoneMask =
                                Mathf.InverseLerp(-0.12f, -0.50f, ringY);
                            float center =
                                Mathf.Max(0f, Mathf.Sin(zoneMask * Mathf.PI));
                            // frontGate keeps the drop near 90 degrees: at 45 degrees sin is 0.707
                            // and frontGate is about 0.31, so the drop there is under a third of
                            // the peak.
                            float frontGate = Mathf.Pow(sinAngle, 3.4f);

                            y -=
                                center * frontGate * 0.070f;
                            z += center * frontGate * 0.010f;
                        }
                    }
                    else
                    {
                        // The negative-Z half is a plain half-ellipse with depth from column 2.
                        z = sinAngle * backDepth;
                    }

                    v.Add(new Vector3(x, y, z));

                    // U spans the positive-Z half from 1 at +X (i 0) to 0 at -X (i 24); the
                    // remaining vertices all take 0.5, so the negative-Z half shows the texture's
                    // middle column.
                    float u = i <= segments / 2
                        ? 1f - (2f * i / segments)
                        : 0.5f;

                    // V falls from 1 on the first ring (Y 0.36) to 0 on the last (Y -0.555).
                    float vv = 1f - (float)j / (count - 1);
                    uv.Add(new Vector2(u, vv));
                }
            }

            // Must follow the vertex loop: both helpers assume ring j's vertices start at index j
            // * segments and that nothing else was added before them.
            ConnectRings(t, count, segments);
            // Cap centres are pushed to Z 0.010 and 0.025, placing both slightly toward positive
            // Z.
            CloseRingMesh(v, t, uv, rings, count, segments, 0.010f, 0.025f);
            return FinishMesh("KJELLA_TORSO_BELLY_218", v, t, uv);
        }

        void CreateHipsButt(Transform torso)
        {
            GameObject obj = CreatePart("KJELLA_HIPS_BUTT", torso);
            obj.transform.localPosition = new Vector3(0f, -0.19f, -0.015f);
            obj.AddComponent<MeshFilter>().sharedMesh = meshByPart[obj] = CreateHipsButtMesh();
            SetupRenderer(obj.AddComponent<MeshRenderer>());
        }

        Mesh CreateHipsButtMesh()
        {
            // Same ring layout as the torso, but here the third column is the positive-Z depth and
            // the fourth the negative-Z depth, so the negative-Z side is the full one, reaching
            // 0.49 at Y -0.06.
            float[,] rings = new float[,]
            {
                { 0.24f, 0.31f, 0.10f, 0.23f },
                { 0.19f, 0.335f, 0.10f, 0.29f },
                { 0.14f, 0.355f, 0.10f, 0.35f },
                { 0.09f, 0.370f, 0.10f, 0.41f },
                { 0.04f, 0.385f, 0.10f, 0.45f },
                { -0.01f, 0.390f, 0.095f, 0.48f },
                { -0.06f, 0.392f, 0.090f, 0.49f },
                { -0.11f, 0.390f, 0.085f, 0.48f },
                { -0.16f, 0.375f, 0.080f, 0.45f },
                { -0.21f, 0.355f, 0.075f, 0.39f },
                { -0.26f, 0.335f, 0.070f, 0.31f }
            };
            int count = rings.GetLength(0);
            int segments = 48;
            List<Vector3> v = new List<Vector3>();
            List<int> t = new List<int>();
            List<Vector2> uv = new List<Vector2>();

            for (int j = 0; j < count; j++)
            {
                float ringY = rings[j, 0];
                float halfWidth = rings[j, 1];
                float frontDepth = rings[j, 2];
                float backDepth = rings[j, 3];
                for (int i = 0; i < segments; i++)
                {
                    float angle = (float)i / segments * Mathf.PI * 2f;
                    float sinAngle = Mathf.Sin(angle);
                    float x = Mathf.Cos(angle) * halfWidth;
                    float z;
                    if (sinAngle >= 0f)
                    {
                        // Exponent 0.90 keeps the positive-Z side close to a half-ellipse.
                        z = Mathf.Pow(sinAngle, 0.90f) * frontDepth;
                    }
                    else
                    {
                        // Exponent 0.58 swells the negative-Z side: at 225 degrees the factor is
                        // about 0.82 instead of the ellipse's 0.71.
                        z = -Mathf.Pow(-sinAngle, 0.58f) * backDepth;

                        // Extra push on Z for Y 0.08 to -0.22, peaking at Y -0.07; for the ring at
                        // Y -0.06 the weight is about 0.99, so the 270-degree point moves from
                        // -0.49 to about -0.498.
                        if (ringY <= 0.080f && ringY >= -0.220f)
                        {
                            float zoneMask = Mathf.InverseLerp(0.080f, -0.220f, ringY);
                            float center = Mathf.Max(0f, Mathf.Sin(zoneMask * Mathf.PI));
                            z -= center * Mathf.Pow(-sinAngle, 1.4f) * 0.008f;
                        }
                    }

                    v.Add(new Vector3(x, ringY, z));
                    // U wraps from 0 to 47/48 around the ring; this part uses the flat-colour
                    // material, whose 2x2 texture is one colour.
                    uv.Add(new Vector2((float)i / segments, (float)j / (count - 1)));
                }
            }
            ConnectRings(t, count, segments);
            // Negative cap offsets move both cap centres toward negative Z, the full side of this
            // shape.
            CloseRingMesh(v, t, uv, rings, count, segments, -0.010f, -0.020f);
            return FinishMesh("KJELLA_HIPS_BUTT_ROUNDED", v, t, uv);
        }

        /// <summary>
        /// Copies the LOD1 material so shader and settings match the player model; returns null
        /// only when LOD1 has no material.
        /// </summary>
        VariantLook CreateMaterials(SkinnedMeshRenderer lod1, int variant)
        {
            if (lod1.sharedMaterial == null) return null;
            VariantLook look = new VariantLook();

            // Variants 2 and 3 get their own colours; any other value, including 1, gets the
            // third.
            Color flatColour =
                variant == 2 ? new Color(0.95f, 0.95f, 0.95f, 1.0f) :
                variant == 3 ? new Color(0.51f, 0.80f, 0.96f, 1.0f) :
                               new Color(1.00f, 0.92f, 0.00f, 1.0f);

            look.Fat = new Material(lod1.sharedMaterial);
            look.Fat.name = "KJELLA" + variant + "_FAT";
            look.FlatTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            look.FlatTexture.SetPixels(new[] { flatColour, flatColour, flatColour, flatColour });
            look.FlatTexture.Apply();

            // Properties are set only where the shader has them, so the same code covers shaders
            // that use any of these names; a white tint lets the texture colour show unchanged.
            foreach (string p in new[] { "_MainTex", "_BaseMap", "_BaseColorMap" })
                if (look.Fat.HasProperty(p)) look.Fat.SetTexture(p, look.FlatTexture);
            foreach (string p in new[] { "_Color", "_BaseColor" })
                if (look.Fat.HasProperty(p)) look.Fat.SetColor(p, Color.white);

            string textureFile = variant == 2 ? "KjellaBelly2.png" :
                                 variant == 3 ? "KjellaBelly3.png" :
                                                "KjellaBelly.png";

            // The PNG is looked for next to the plugin's own assembly file.
            string dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            string path = Path.Combine(dir, textureFile);
            if (!File.Exists(path))
            {
                Logger.LogWarning("Mangler " + textureFile + " - bruker ensfarget mage");
                // Without the file the look has no Belly, and the torso uses Fat.
                return look;
            }

            try
            {
                look.BellyTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // LoadImage replaces the 2x2 placeholder with the image's size and pixels and
                // returns false on data it cannot decode; the texture is then destroyed and the
                // look falls back to Fat.
                if (!ImageConversion.LoadImage(look.BellyTexture, File.ReadAllBytes(path)))
                {
                    Logger.LogError("Kunne ikke laste " + textureFile);
                    Destroy(look.BellyTexture);
                    look.BellyTexture = null;
                    return look;
                }
                // Clamp keeps the torso UVs, which reach exactly 0 and 1, from sampling the
                // opposite edge of the image.
                look.BellyTexture.wrapMode = TextureWrapMode.Clamp;
                // Copied from Fat so it keeps the white tint; only the texture differs.
                look.Belly = new Material(look.Fat);
                look.Belly.name = "KJELLA" + variant + "_BELLY";
                foreach (string p in new[] { "_MainTex", "_BaseMap", "_BaseColorMap" })
                    if (look.Belly.HasProperty(p)) look.Belly.SetTexture(p, look.BellyTexture);
                Logger.LogInfo("Magetekstur lastet: " + textureFile);
            }
            catch (Exception e)
            {
                // The error is logged and the look is still returned, so parts can be built with
                // at least Fat.
                Logger.LogError("KJELLA" + variant + " magetekstur: " + e);
            }
            return look;
        }

        /// <summary>
        /// Order matters: vertices before triangles so indices are in range, and UVs and normals
        /// before tangents, which are computed from them. The meshes have 1010 and 530 vertices,
        /// well within the default 16-bit index format.
        /// </summary>
        static Mesh FinishMesh(string name, List<Vector3> v, List<int> t, List<Vector2> uv)
        {
            Mesh mesh = new Mesh();
            mesh.name = name;
            mesh.SetVertices(v);
            mesh.SetTriangles(t, 0);
            mesh.SetUVs(0, uv);
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Joins each ring to the next with two triangles per segment; next wraps to 0, so the last
        /// segment closes the tube without a duplicate seam vertex. For 21 rings of 48 this adds
        /// 1920 triangles.
        /// </summary>
        static void ConnectRings(List<int> tris, int count, int segments)
        {
            for (int ring = 0; ring < count - 1; ring++)
            {
                for (int i = 0; i < segments; i++)
                {
                    int next = (i + 1) % segments;
                    int a = ring * segments + i;
                    int b = ring * segments + next;
                    int c = (ring + 1) * segments + i;
                    int d = (ring + 1) * segments + next;
                    tris.Add(a); tris.Add(b); tris.Add(c);
                    tris.Add(b); tris.Add(d); tris.Add(c);
                }
            }
        }

        /// <summary>
        /// Adds a centre vertex beyond the first ring and one beyond the last, each fanned to its
        /// ring; the top fan runs centre, next, current and the bottom fan centre, current, next,
        /// so the two caps wind in opposite directions.
        /// </summary>
        static void CloseRingMesh(List<Vector3> v, List<int> t,
            List<Vector2> uv, float[,] rings, int count, int segments,
            float topZ, float bottomZ)
        {
            int topCenter = v.Count;
            // The top centre sits 0.012 above the first ring and the bottom centre 0.018 below the
            // last, so the caps bulge slightly instead of lying flat.
            v.Add(new Vector3(0f, rings[0, 0] + 0.012f, topZ));
            uv.Add(new Vector2(0.5f, 1f));
            for (int i = 0; i < segments; i++)
            {
                int n = (i + 1) % segments;
                // Ring 0 starts at index 0, so i and n index it directly.
                t.Add(topCenter); t.Add(n); t.Add(i);
            }

            int bottomCenter = v.Count;
            int last = (count - 1) * segments;
            v.Add(new Vector3(0f, rings[count - 1, 0] - 0.018f, bottomZ));
            uv.Add(new Vector2(0.5f, 0f));
            for (int i = 0; i < segments; i++)
            {
                int n = (i + 1) % segments;
                t.Add(bottomCenter); t.Add(last + i); t.Add(last + n);
            }
        }

        /// <summary>
        /// Passing false keeps the new object at zero local position on the bone, so callers set
        /// localPosition in bone space. Registering the part here lets RemoveKjellaBody clean it up
        /// even if the build throws later.
        /// </summary>
        GameObject CreatePart(string name, Transform parent)
        {
            GameObject obj = new GameObject(name);
            obj.transform.SetParent(parent, false);
            partsByPlayer[playerBeingBuilt].Add(obj);
            return obj;
        }

        /// <summary>
        /// Used for the hips part, which gets the flat-colour material regardless of whether a
        /// belly texture loaded.
        /// </summary>
        void SetupRenderer(MeshRenderer renderer)
        {
            renderer.sharedMaterial = lookBeingBuilt.Fat;
            renderer.shadowCastingMode = ShadowCastingMode.On;
            renderer.receiveShadows = true;
        }

        /// <summary>
        /// Includes children on inactive objects, so LOD1 is found even when its object is
        /// inactive; the first renderer named LOD1 is returned.
        /// </summary>
        static SkinnedMeshRenderer FindLOD1(PlayerControllerB player)
        {
            SkinnedMeshRenderer[] renderers = player.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            foreach (SkinnedMeshRenderer r in renderers)
                if (r.name == "LOD1") return r;
            return null;
        }

        /// <summary>
        /// Searches only the renderer's bone array, ignoring case and skipping null entries.
        /// </summary>
        static Transform FindBone(SkinnedMeshRenderer renderer, string name)
        {
            foreach (Transform bone in renderer.bones)
                if (bone != null && string.Equals(bone.name, name, StringComparison.OrdinalIgnoreCase))
                    return bone;
            return null;
        }

        /// <summary>
        /// Names are trimmed and compared without case; KJELLA and KJELLA1 both map to variant 1,
        /// and a null name matches none because string.Equals with null is false.
        /// </summary>
        void FindKjellaSuits()
        {
            StartOfRound round = StartOfRound.Instance;
            // With no round or list the map keeps its previous contents, since Clear comes after
            // this check.
            if (round == null || round.unlockablesList == null) return;
            List<UnlockableItem> unlockables = round.unlockablesList.unlockables;
            kjellaSuitVariants.Clear();
            for (int i = 0; i < unlockables.Count; i++)
            {
                UnlockableItem item = unlockables[i];
                if (item == null) continue;
                string name = item.unlockableName?.Trim();
                int variant = 0;
                if (string.Equals(name, "KJELLA", StringComparison.OrdinalIgnoreCase)
                 || string.Equals(name, "KJELLA1", StringComparison.OrdinalIgnoreCase)) variant = 1;
                else if (string.Equals(name, "KJELLA2", StringComparison.OrdinalIgnoreCase)) variant = 2;
                else if (string.Equals(name, "KJELLA3", StringComparison.OrdinalIgnoreCase)) variant = 3;
                // The key is the list index, which Update compares with currentSuitID.
                if (variant != 0) kjellaSuitVariants[i] = variant;
            }
        }

        /// <summary>
        /// Works for players without parts too: it then only drops any recorded suit ID.
        /// </summary>
        void RemoveKjellaBody(PlayerControllerB player)
        {
            if (!partsByPlayer.TryGetValue(player, out List<GameObject> parts))
            {
                builtSuitId.Remove(player);
                return;
            }

            foreach (GameObject part in parts)
            {
                // Each part owns a freshly generated mesh, kept beside it so that it is destroyed
                // even when the part already went with its player. Materials are shared per
                // variant and are left alone here.
                if (meshByPart.TryGetValue(part, out Mesh mesh))
                {
                    Destroy(mesh);
                    meshByPart.Remove(part);
                }
                if (part == null) continue;
                Destroy(part);
            }
            // Both entries go, so on the next tick a player who still wears the suit is built
            // again as a new wearer.
            partsByPlayer.Remove(player);
            builtSuitId.Remove(player);
        }

        /// <summary>
        /// Tears down everything this component created: parts and meshes through RemoveKjellaBody,
        /// then the per-variant materials and textures. The suit map is cleared so that the next
        /// round rescans its own unlockables.
        /// </summary>
        void ResetForNewRound()
        {
            // Keys are copied because RemoveKjellaBody removes entries from partsByPlayer.
            List<PlayerControllerB> players = new List<PlayerControllerB>(partsByPlayer.Keys);
            foreach (PlayerControllerB player in players)
                RemoveKjellaBody(player);

            foreach (VariantLook look in looksByVariant.Values)
            {
                if (look.Fat != null) Destroy(look.Fat);
                if (look.FlatTexture != null) Destroy(look.FlatTexture);
                if (look.Belly != null) Destroy(look.Belly);
                if (look.BellyTexture != null) Destroy(look.BellyTexture);
            }
            looksByVariant.Clear();

            kjellaSuitVariants.Clear();
            builtSuitId.Clear();
            playerBeingBuilt = null;
            lookBeingBuilt = null;
            // With currentRound null, Update's next tick treats whatever round exists as new.
            currentRound = null;
        }

        void OnDestroy()
        {
            // Same teardown when the plugin object goes away, so the generated meshes, materials
            // and textures are destroyed with it.
            ResetForNewRound();
        }
    }
}

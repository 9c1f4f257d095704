/*
 * Plugin entry point that ticks the safe zone, spawn selection and group services each frame and
 * keeps the local player's PvP state, a "Safe Zone" label under the minimap and a debug log in
 * step with whether the player is inside a safe zone. Other Harmony patches here keep Warden
 * markers on the minimap: explore and reset commands reveal or hide them through SafeZoneService,
 * and after each pin update the overlay creates, moves, hides and destroys one small and one large
 * marker per discovered position. OnDestroy removes the label, resets the shared services and
 * shuts the plugin down.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using QuateLor.SharedLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QuateLor.WardenGameMode
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("QuateLor.GetMyTrophyBack", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Azumatt.AzuAntiCheat", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("org.bepinex.plugins.servercharacters", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("QuateLor.CharacterVault", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("QuateLor.Socialize", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("QuateLor.GentleDeath", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class WardenGameModePlugin : QuateLorPlugin
    {
        private const string PluginGuid = "QuateLor.WardenGameMode";
        private const string PluginName = "QuateLor.WardenGameMode";
        private const string PluginVersion = "1.0.0";

        /// <summary>
        /// Null until the first player frame, so the first state seen is always logged.
        /// </summary>
        private bool? lastSafeZone;
        /// <summary>
        /// Created lazily the first time the label must be shown and reused afterwards.
        /// </summary>
        private TextMeshProUGUI safeZoneLabel;

        internal static ModLog Log { get; private set; }

        private void Awake()
        {
            Log = InitializePlugin(PluginGuid);
            Log.LogInfo($"{PluginName} {PluginVersion} is loaded.");
        }

        /// <summary>
        /// The three services tick before the player checks, and the player branch runs only while
        /// a local player exists.
        /// </summary>
        private void Update()
        {
            SafeZoneService.Update();
            InitialSpawnSelector.Update();
            GroupRegistry.Update();

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                ResetTracking();
            }
            else
            {
                UpdatePlayer(player);
            }
        }

        private void UpdatePlayer(Player player)
        {
            bool inSafeZone = SafeZoneService.Contains(player.transform.position);
            UpdateSafeZoneLabel(inSafeZone);
            SetPvpState(player, enabled: !inSafeZone);
            LogTransition(inSafeZone);
        }

        private static void SetPvpState(Player player, bool enabled)
        {
            // SetPVP is called only on a change; the call still passes through ForcePvpStatePatch,
            // which enforces the same value.
            if (player.IsPVPEnabled() != enabled)
            {
                player.SetPVP(enabled);
            }
        }

        private void LogTransition(bool inside)
        {
            if (lastSafeZone == inside)
            {
                return;
            }

            Log.LogDebug(inside ? "Player entered a PvP safe zone." : "Player left a PvP safe zone.");
            lastSafeZone = inside;
        }

        private void UpdateSafeZoneLabel(bool visible)
        {
            // No label is built while it would be hidden, and if the minimap isn't ready, creation
            // is tried again on a later frame.
            if (safeZoneLabel == null && visible)
            {
                CreateSafeZoneLabel();
            }

            if (safeZoneLabel != null)
            {
                safeZoneLabel.gameObject.SetActive(visible);
            }
        }

        private void CreateSafeZoneLabel()
        {
            Minimap minimap = Minimap.instance;
            if (minimap?.m_mapImageSmall == null || minimap.m_biomeNameSmall == null)
            {
                return;
            }

            GameObject labelObject = new GameObject("WardenSafeZoneLabel", typeof(RectTransform));
            // Parenting to the small minimap root makes the label show and hide with the small
            // map.
            labelObject.transform.SetParent(minimap.m_smallRoot.transform, false);
            ConfigureLabel(labelObject.GetComponent<RectTransform>(), minimap);
        }

        private void ConfigureLabel(RectTransform rect, Minimap minimap)
        {
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            // With the pivot at top centre, the label hangs below the point set next, which is 8
            // units under the small map image's bottom edge in that image's local space.
            rect.pivot = new Vector2(0.5f, 1f);
            rect.sizeDelta = new Vector2(240f, 30f);

            RectTransform mapRect = minimap.m_mapImageSmall.rectTransform;
            rect.position = mapRect.TransformPoint(new Vector3(mapRect.rect.center.x, mapRect.rect.yMin - 8f));
            safeZoneLabel = rect.gameObject.AddComponent<TextMeshProUGUI>();
            safeZoneLabel.text = "Safe Zone";
            // Font and size are copied from the small biome name so the label matches the existing
            // minimap text.
            safeZoneLabel.font = minimap.m_biomeNameSmall.font;
            safeZoneLabel.fontSize = minimap.m_biomeNameSmall.fontSize;
            safeZoneLabel.fontStyle = FontStyles.Bold;
            safeZoneLabel.alignment = TextAlignmentOptions.Center;
        }

        private void ResetTracking()
        {
            lastSafeZone = null;
            UpdateSafeZoneLabel(false);
        }

        private void OnDestroy()
        {
            if (safeZoneLabel != null)
            {
                Destroy(safeZoneLabel.gameObject);
            }
            // Services are reset before ShutdownPlugin, and Log is cleared last so ResetTracking
            // still runs with a valid log.
            SafeZoneService.Reset();
            GroupRegistry.Reset();
            ResetTracking();
            ShutdownPlugin();
            Log = null;
        }
    }

    [HarmonyPatch(typeof(Minimap), "ExploreAll")]
    internal static class RevealWardensWithExploreMapPatch
    {
        private static void Postfix()
        {
            int revealed = SafeZoneService.RevealAllPositions();
            WardenGameModePlugin.Log.LogDebug($"Explore map revealed {revealed} additional Warden markers.");
        }
    }

    [HarmonyPatch(typeof(Minimap), "Reset")]
    internal static class HideWardensWithResetMapPatch
    {
        private static void Postfix()
        {
            int hidden = SafeZoneService.HideAllPositions();
            WardenGameModePlugin.Log.LogDebug($"Reset map hid {hidden} Warden markers.");
        }
    }

    /// <summary>
    /// Runs after each minimap pin update and keeps one marker pair per discovered Warden position.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), "UpdatePins")]
    internal static class WardenSafeZoneMapOverlayPatch
    {
        /// <summary>
        /// Marker edge lengths on the large and small maps; the small size also sets the outline
        /// scale to 5 / 10 = 0.5.
        /// </summary>
        private const float LargeMarkerSize = 10f;
        private const float SmallMarkerSize = 5f;

        /// <summary>
        /// Markers keyed by GetKey of their position, kept across frames so existing UI objects are
        /// reused.
        /// </summary>
        private static readonly Dictionary<long, Marker> Markers = new Dictionary<long, Marker>();
        /// <summary>
        /// Starts at -1 so the first count, even zero, is logged.
        /// </summary>
        private static int lastLoggedCount = -1;
        /// <summary>
        /// Markers belong to this minimap's pin roots; a different instance means they have to be
        /// rebuilt.
        /// </summary>
        private static Minimap owner;

        private sealed class Marker
        {
            internal Vector3 Position;
            internal RectTransform Small;
            internal RectTransform Large;
        }

        private static void Postfix(Minimap __instance)
        {
            if (owner != __instance)
            {
                SetOwner(__instance);
            }

            // Positions still discovered this frame; any stored marker not among them is
            // destroyed.
            HashSet<long> active = UpdateMarkers(__instance);
            RemoveObsolete(active);

            if (lastLoggedCount != active.Count)
            {
                lastLoggedCount = active.Count;
                WardenGameModePlugin.Log.LogDebug($"Warden map markers active: {active.Count}.");
            }
        }

        private static void SetOwner(Minimap minimap)
        {
            foreach (Marker marker in Markers.Values)
            {
                DestroyMarker(marker);
            }
            Markers.Clear();
            owner = minimap;
            lastLoggedCount = -1;
        }

        private static HashSet<long> UpdateMarkers(Minimap minimap)
        {
            HashSet<long> active = new HashSet<long>();
            foreach (Vector3 position in SafeZoneService.GetDiscoveredPositions())
            {
                long key = GetKey(position);
                active.Add(key);
                if (!Markers.TryGetValue(key, out Marker marker))
                {
                    marker = new Marker { Position = position };
                    Markers.Add(key, marker);
                }
                UpdateMarker(minimap, marker);
            }
            return active;
        }

        private static void RemoveObsolete(HashSet<long> active)
        {
            // Keys are gathered first and removed afterwards because a Dictionary cannot change
            // while it is being enumerated.
            List<long> remove = new List<long>();
            foreach (KeyValuePair<long, Marker> pair in Markers)
            {
                if (!active.Contains(pair.Key))
                {
                    DestroyMarker(pair.Value);
                    remove.Add(pair.Key);
                }
            }

            foreach (long key in remove)
            {
                Markers.Remove(key);
            }
        }

        private static void UpdateMarker(Minimap minimap, Marker marker)
        {
            // World x/z are turned into texture pixels centred on the map and then into 0..1
            // coordinates; for example pixel size 10, texture size 1000 and x = 2500 give 250 +
            // 500 = 750, then 0.75.
            float mx = marker.Position.x / minimap.m_pixelSize + minimap.m_textureSize / 2f;
            float my = marker.Position.z / minimap.m_pixelSize + minimap.m_textureSize / 2f;
            mx /= minimap.m_textureSize;
            my /= minimap.m_textureSize;

            UpdateOnMap(ref marker.Small, minimap.m_pinRootSmall, minimap.m_mapImageSmall, "WardenSafeZoneSmall", mx, my, SmallMarkerSize);
            UpdateOnMap(ref marker.Large, minimap.m_pinRootLarge, minimap.m_mapImageLarge, "WardenSafeZoneLarge", mx, my, LargeMarkerSize);
        }

        private static void UpdateOnMap(ref RectTransform marker, RectTransform parent, RawImage map, string name, float mx, float my, float size)
        {
            Rect uv = map.uvRect;
            // A marker is shown only strictly inside the map's current uvRect, meaning the part of
            // the texture now on screen.
            bool visible = mx > uv.xMin && mx < uv.xMax && my > uv.yMin && my < uv.yMax;
            // Each map's marker is created only the first time it is visible there.
            if (visible && marker == null)
            {
                marker = CreateMarker(parent, name, size);
            }

            if (marker == null)
            {
                return;
            }

            marker.gameObject.SetActive(visible);
            if (!visible)
            {
                return;
            }

            // First sibling draws the marker beneath the other pins under the same root.
            marker.SetAsFirstSibling();
            marker.anchoredPosition = GetMapPosition(map, uv, mx, my);
        }

        private static RectTransform CreateMarker(RectTransform parent, string name, float size)
        {
            GameObject gameObject = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            RectTransform transform = gameObject.GetComponent<RectTransform>();
            transform.SetParent(parent, false);
            // With both anchors at the lower-left corner, anchoredPosition is an offset from that
            // corner.
            transform.anchorMin = transform.anchorMax = Vector2.zero;
            transform.pivot = new Vector2(0.5f, 0.5f);
            transform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size);
            transform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size);
            // Small markers pass 0.5 so their outline offsets halve; large markers pass 1.
            ConfigureImage(gameObject, size / LargeMarkerSize);
            return transform;
        }

        private static void ConfigureImage(GameObject gameObject, float scale)
        {
            Image image = gameObject.GetComponent<Image>();
            image.color = new Color(0.9333333f, 0.9333333f, 0.9333333f, 1f);
            image.raycastTarget = false;
            // Two offset outlines, a faint one at 2 and a solid one at 1, give a shadow down and
            // to the right.
            AddOutline(gameObject, 0.25f, new Vector2(2f, -2f) * scale);
            AddOutline(gameObject, 1f, new Vector2(1f, -1f) * scale);
        }

        private static void AddOutline(GameObject target, float alpha, Vector2 distance)
        {
            Outline outline = target.AddComponent<Outline>();
            outline.effectColor = new Color(0.2f, 0.2f, 0.2f, alpha);
            outline.effectDistance = distance;
            outline.useGraphicAlpha = true;
        }

        private static Vector2 GetMapPosition(RawImage map, Rect uv, float mx, float my)
        {
            Rect rect = map.rectTransform.rect;
            // The coordinate is placed relative to the visible uv window and scaled to the image
            // size; for example uv xMin 0.5, width 0.5, mx 0.75 and rect width 400 give (0.25 /
            // 0.5) × 400 = 200.
            return new Vector2((mx - uv.xMin) / uv.width * rect.width, (my - uv.yMin) / uv.height * rect.height);
        }

        private static long GetKey(Vector3 position)
        {
            // Multiplying by 10 and rounding gives keys at 0.1-unit resolution, so positions
            // closer than that share a key; for example x 12.34 becomes 123.
            int x = Mathf.RoundToInt(position.x * 10f);
            int z = Mathf.RoundToInt(position.z * 10f);
            // x goes in the high 32 bits. z is cast to uint so a negative value does not
            // sign-extend and overwrite the x bits.
            return ((long)x << 32) | (uint)z;
        }

        private static void DestroyMarker(Marker marker)
        {
            if (marker.Small != null)
            {
                UnityEngine.Object.Destroy(marker.Small.gameObject);
            }
            if (marker.Large != null)
            {
                UnityEngine.Object.Destroy(marker.Large.gameObject);
            }
        }
    }
}

/*
 * Runs as a game script that reads two comma-separated config files when it is constructed, then
 * every 500 ms of game time scans the 500-unit area around the player. Props whose model hash
 * appears in the prop config get a looped particle effect started on them. Peds whose model
 * appears in the ped config get the nearest free prop of each listed model attached to a given
 * bone. Shared state keeps the work from repeating: started effects are keyed by prop handle,
 * finished attachments by ped, prop model and bone, and effect dictionaries already requested are
 * cached by name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using Screen = GTA.UI.Screen;
using System.Linq;

namespace Particle_QUADEVEL
{
    public class Main : Script
    {
        private const int ScanIntervalMs = 500;
        private const float ScanRadius = 500f;

        /// <summary>
        /// Maps a prop model hash to the particle dictionary and effect name to start on it; when a
        /// model is listed twice, the first line wins.
        /// </summary>
        private readonly Dictionary<int, (string dict, string fx)> _config
            = new Dictionary<int, (string, string)>();
        /// <summary>
        /// Maps a prop's entity handle to the handle of the looped effect started on it.
        /// </summary>
        private readonly Dictionary<int, int> _activeFx
            = new Dictionary<int, int>();
        /// <summary>
        /// Names are compared case-insensitively, so "Core" and "core" count as one dictionary.
        /// </summary>
        private readonly HashSet<string> _loadedDicts
            = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a ped model hash to every attach rule listed for that model, kept in file order.
        /// </summary>
        private readonly Dictionary<int, List<PedAttachRule>> _pedConfig = new Dictionary<int, List<PedAttachRule>>();
        private readonly string _propFxConfigPath
            = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "propQUADEVEL.txt");
        private readonly string _pedsConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pedQUADEVEL.txt");
        /// <summary>
        /// Holds "pedHandle:propHash:boneId" strings for attachments that succeeded; nothing in
        /// this class removes them.
        /// </summary>
        private readonly HashSet<string> _pedAttachKeys = new HashSet<string>();

        private int _lastScan = 0;

        /// <summary>
        /// LoadPropFxConfig throws when its file is missing or a line is bad, which skips
        /// LoadPedsConfig, so ped rules load only after the prop file parses fully.
        /// </summary>
        public Main()
        {
            Tick += Main_Tick;
            KeyDown += Main_KeyDown;

            try
            {
                LoadPropFxConfig();
                LoadPedsConfig();
                Screen.ShowSubtitle("Configs loaded.", 2500);
            }
            catch (Exception ex)
            {
                Screen.ShowSubtitle("Load error: " + ex.Message, 2500);
                // keep dictionaries to avoid nulls; empty config means nothing happens
            }
        }

        private void Main_KeyDown(object sender, KeyEventArgs e)
        {
        }

        /// <summary>
        /// Splitting with a limit of 3 leaves any further commas in the effect name. A line such as
        /// "propA", "dictA", "fxA" becomes propA's hash mapped to ("dictA", "fxA"). A bad line
        /// throws after earlier lines were already added.
        /// </summary>
        private void LoadPropFxConfig()
        {
            _config.Clear();
            // Clearing the loaded set makes the next use request each dictionary again.
            _loadedDicts.Clear();

            if (!File.Exists(_propFxConfigPath))
                throw new FileNotFoundException("Missing " + _propFxConfigPath);

            foreach (var raw in File.ReadAllLines(_propFxConfigPath))
            {
                var line = raw.Trim();
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;

                // split on comma, trim spaces
                var parts = line.Split(new[] { ',' }, 3).Select(p => p.Trim().Trim('"')).ToArray();
                if (parts.Length != 3)
                    throw new FormatException("Bad line (need 3 comma-separated fields): " + line);

                string propName = parts[0];
                string dict = parts[1];
                string fx = parts[2];

                int hash = new Model(propName).Hash;
                if (!_config.ContainsKey(hash))
                    _config.Add(hash, (dict, fx));
            }
        }

        /// <summary>
        /// Each line becomes one PedAttachRule; repeated lines are kept, not merged. Numbers parse
        /// with the invariant culture, so decimals need a dot. A comma decimal would add a field,
        /// and with the split limit of 6 the extra text ends up in the z field and fails to parse.
        /// </summary>
        private void LoadPedsConfig()
        {
            _pedConfig.Clear();
            if (!File.Exists(_pedsConfigPath)) return; // optional

            foreach (var raw in File.ReadAllLines(_pedsConfigPath))
            {
                var line = raw.Trim();
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;

                // "ped_model","prop_model","bone_id",x,y,z
                var parts = line.Split(new[] { ',' }, 6).Select(p => p.Trim().Trim('"')).ToArray();
                if (parts.Length != 6)
                    throw new FormatException("Bad line (need 6 comma-separated fields): " + line);

                string pedModel = parts[0];
                string propModel = parts[1];

                if (!int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int boneId))
                    throw new FormatException("bone_id must be int: " + line);

                if (!float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float ox) ||
                    !float.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out float oy) ||
                    !float.TryParse(parts[5], NumberStyles.Float, CultureInfo.InvariantCulture, out float oz))
                    throw new FormatException("Offsets must be floats (use dot for decimals): " + line);

                int pedHash = new Model(pedModel).Hash;
                int propHash = new Model(propModel).Hash;

                var rule = new PedAttachRule
                {
                    PropName = propModel,
                    PropHash = propHash,
                    BoneId = boneId,
                    Offset = new Vector3(ox, oy, oz)
                };

                if (!_pedConfig.TryGetValue(pedHash, out var list))
                {
                    list = new List<PedAttachRule>();
                    _pedConfig[pedHash] = list;
                }
                list.Add(rule);
            }
        }


        private void Main_Tick(object sender, EventArgs e)
        {
            // GameTime is in milliseconds and _lastScan starts at 0, so the first scan runs once
            // the game clock reaches 500.
            if (Game.GameTime - _lastScan < ScanIntervalMs) return;
            _lastScan = Game.GameTime;

            var me = Game.Player.Character;
            if (me == null) return;

            AttachLoopedPtfxToNearbyProps(me); // prop->ptfx
            AttachPropsToNearbyPeds(me);
        }

        /// <summary>
        /// A failed start returns 0 and is not stored, so that prop is tried again on the next
        /// scan.
        /// </summary>
        private void AttachLoopedPtfxToNearbyProps(Ped me)
        {
            // Props that no longer exist are dropped first, so the map stays small and a reused
            // handle gets its effect.
            foreach (int handle in _activeFx.Keys.ToList())
                if (!Function.Call<bool>(Hash.DOES_ENTITY_EXIST, handle)) _activeFx.Remove(handle);

            var nearbyProps = World.GetNearbyProps(me.Position, ScanRadius);

            foreach (var prop in nearbyProps)
            {
                if (prop?.Exists() != true) continue;
                int hash = prop.Model.Hash;

                if (!_config.TryGetValue(hash, out var fxInfo)) continue;
                if (_activeFx.ContainsKey(prop.Handle)) continue; // already running on this prop

                EnsurePtfxDictLoaded(fxInfo.dict);

                // The asset is chosen again before every start because it applies to the next
                // particle call, not to all later ones.
                Function.Call(Hash.USE_PARTICLE_FX_ASSET, fxInfo.dict);

                int ptfx = Function.Call<int>(
                    Hash.START_PARTICLE_FX_LOOPED_ON_ENTITY,
                    fxInfo.fx,         // const char *ptfxName
                    prop,              // Entity entity (prop/object handle)
                    0.0f, 0.0f, 0.0f,  // Vector3 offsetPosition
                    0.0f, 0.0f, 0.0f,  // Vector3 offsetRotation
                    1.0f,              // float scale
                    false,             // bool axisX
                    false,             // bool axisY
                    false              // bool axisZ
                );

                if (ptfx != 0) _activeFx[prop.Handle] = ptfx;
            }
        }
        /// <summary>
        /// For each configured ped and rule, it searches a 120-unit radius around the ped rather
        /// than the player.
        /// </summary>
        private void AttachPropsToNearbyPeds(Ped me)
        {
            var peds = World.GetNearbyPeds(me.Position, ScanRadius);

            foreach (var ped in peds)
            {
                if (ped?.Exists() != true) continue;
                int pedHash = ped.Model.Hash;

                if (!_pedConfig.TryGetValue(pedHash, out var rules) || rules == null) continue;

                foreach (var rule in rules)
                {
                    // The key combines ped, prop model and bone, so each rule attaches one prop to a
                    // ped, however many scans see it.
                    string key = ped.Handle + ":" + rule.PropHash + ":" + rule.BoneId;
                    // Once an attachment succeeds, its key stays in the set, so the same ped,
                    // model and bone is never handled again.
                    if (_pedAttachKeys.Contains(key)) continue; // already attached combo

                    // nearest prop with the right model
                    Prop nearestProp = null;
                    float best = float.MaxValue;
                    var props = World.GetNearbyProps(ped.Position, 120f);
                    foreach (var prop in props)
                    {
                        if (prop?.Exists() != true) continue;
                        if (prop.Model.Hash != rule.PropHash) continue;

                        // A prop already attached, to this ped or another, is not taken.
                        if (prop.IsAttached()) continue;

                        // Squared distance keeps the order and needs no square root: props 3 and 4
                        // units away score 9 and 16, and the one at 3 is chosen.
                        float d = ped.Position.DistanceToSquared(prop.Position);
                        if (d < best)
                        {
                            best = d;
                            nearestProp = prop;
                        }
                    }
                    // With no free prop of that model nearby, the rule stays pending and is tried
                    // on the next scan.
                    if (nearestProp == null) continue;

                    try
                    {
                        // --- AttachEntityToEntity under the hood ---
                        nearestProp.AttachTo(ped.Bones[(Bone)rule.BoneId], rule.Offset, Vector3.Zero);
                        _pedAttachKeys.Add(key);
                    }
                    catch
                    {
                        // ignore if it fails (model changes, etc.)
                    }
                }
            }
        }

        /// <summary>
        /// Holds one line of the ped config, with the prop model hashed once at load time.
        /// </summary>
        private sealed class PedAttachRule
        {
            public string PropName;
            public int PropHash;
            public int BoneId;
            public Vector3 Offset;
        }

        /// <summary>
        /// Waits up to about 200 frames for the asset, yielding the script each time. The name is
        /// cached even if the asset did not load within that limit, so it is not requested again
        /// until the prop config reloads.
        /// </summary>
        private void EnsurePtfxDictLoaded(string dict)
        {
            if (_loadedDicts.Contains(dict)) return;

            Function.Call(Hash.REQUEST_NAMED_PTFX_ASSET, dict);
            int guard = 0;
            while (!Function.Call<bool>(Hash.HAS_NAMED_PTFX_ASSET_LOADED, dict) && guard++ < 200)
                Script.Yield();

            _loadedDicts.Add(dict);
        }
    }
}

/*
 * Turns other guns' shots that pass near the player into a suppression effect. Each shot reported
 * to OnGunFired is measured against the player's head and chest, checked for cover with a raycast,
 * and queued as a Pending entry that comes due after the bullet's travel time. Tick, which must
 * run every frame, delivers due entries into the shared energy and whiz sounds, decays the energy,
 * eases the level, and drives the screen vignette, a URP volume, a low-pass muffle, a ringing tone
 * and a heartbeat. All state is static; the overlay, volume and audio objects are built lazily on
 * first use. Camera and listener references are dropped by OnLevelLoaded and Reset and found again
 * by throttled searches.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppSLZ.Marrow;
using BoneLib;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace SuppressionMod
{
    // Suppression model: rounds from other guns passing near the player add impulse to a suppression
    // energy. Energy decays exponentially; a fast-tracking level chases it.
    internal static class SuppressionManager
    {
        // ---------- pending shots (travel-time delayed impact) ----------

        private sealed class Pending
        {
            /// <summary>
            /// Unscaled time at which the round reaches its closest point; Tick delivers the entry
            /// once the clock passes it.
            /// </summary>
            public float Time;
            /// <summary>
            /// Energy to add on arrival; zero when the shot only qualifies for a whiz.
            /// </summary>
            public float Impulse;
            /// <summary>
            /// Spot on the bullet path (or on cover) used as the whiz sound position.
            /// </summary>
            public Vector3 Point;
            /// <summary>
            /// Head-to-Point direction in the camera's right/up axes, unit length unless the offset
            /// was too small to normalize.
            /// </summary>
            public Vector2 Dir;
            /// <summary>
            /// Final miss distance in metres; scales the whiz volume.
            /// </summary>
            public float Dist;
            public bool Whiz;
        }

        /// <summary>
        /// Shots in flight. Evaluate drops new entries once 64 are waiting.
        /// </summary>
        private static readonly List<Pending> _pending = new List<Pending>();

        // ---------- state ----------

        private static float _energy;          // raw suppression in [0, 1.5]
        private static float _level;           // eased 0..1 — drives all effects
        private static float _kick;            // 0..1 "just got shot" pulse envelope (audio)
        private static float _pulse;           // 0..1 short pulse (visuals)
        private static Vector2 _dirOff;        // direction toward nearest incoming round (screen NDC-ish)

        /// <summary>
        /// True while any effect is running, so Tick calls Deactivate only once on the change to
        /// idle.
        /// </summary>
        private static bool _active;

        /// <summary>
        /// Exceptions from Evaluate are logged here rather than thrown to the caller.
        /// </summary>
        public static void OnGunFired(Gun gun)
        {
            if (!Settings.Enabled.Value) return;
            try { Evaluate(gun); }
            catch (Exception e) { MelonLogger.Error("[Suppression] shot error: " + e); }
        }

        // Shots from guns held in the player's hands are ignored.
        private static bool IsPlayersGun(Gun gun)
        {
            // Matches by instance ID against the Gun in each hand; any exception from the player
            // lookups counts as "not the player's gun".
            try
            {
                if (!Player.HandsExist) return false;
                int id = gun.GetInstanceID();
                Gun l = Player.GetComponentInHand<Gun>(Player.LeftHand);
                if (l != null && l.GetInstanceID() == id) return true;
                Gun r = Player.GetComponentInHand<Gun>(Player.RightHand);
                if (r != null && r.GetInstanceID() == id) return true;
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// True when the collider sits anywhere under the rig manager's transform; a missing rig or
        /// an exception gives false.
        /// </summary>
        private static bool IsPlayerCollider(Collider c)
        {
            try
            {
                RigManager rig = Player.RigManager;
                if (rig == null) return false;
                return c.transform.IsChildOf(rig.transform);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Finds how close the round's straight line passes the player, adjusts for cover, and
        /// queues the result timed by distance over muzzle speed.
        /// </summary>
        private static void Evaluate(Gun gun)
        {
            Transform fire = gun.firePointTransform;
            if (fire == null) return;
            Transform head = Player.Head;
            if (head == null) return;

            if (IsPlayersGun(gun)) return;

            Vector3 muzzle = fire.position;
            Vector3 dirN = fire.forward;
            float speed = gun.muzzleVelocity;
            // Speeds under 80 are treated as unset. With 400 m/s, a round passing 20 m away
            // arrives 0.05 s after the shot.
            if (speed < 80f) speed = 400f;

            Vector3 headPos = head.position;
            // Without a chest transform, both reference points are the head.
            Vector3 body = headPos;
            Transform chest = Player.Chest;
            if (chest != null) body = chest.position;

            // Closest approach of either reference point to the bullet's line (forward rays only).
            float tH = Vector3.Dot(headPos - muzzle, dirN);
            // tH and tB are distances along the barrel to the foot of the perpendicular from each
            // point.
            float tB = Vector3.Dot(body - muzzle, dirN);
            // Points less than 0.3 m ahead of the muzzle, or behind it, get MaxValue so they can't
            // be picked. The chest miss is scaled by 1.2 so the head wins near-ties: head 0.5
            // against chest 0.45 (0.54 scaled) picks the head.
            float missH = tH > 0.3f ? (headPos - (muzzle + dirN * tH)).magnitude : float.MaxValue;
            float missB = tB > 0.3f ? (body - (muzzle + dirN * tB)).magnitude * 1.2f : float.MaxValue;

            float miss, tAlong;
            // Ties go to the head.
            if (missH <= missB) { miss = missH; tAlong = tH; } else { miss = missB; tAlong = tB; }
            // Both points were behind or right at the muzzle.
            if (miss >= float.MaxValue) return;

            float impactDist = Settings.MaxDistance.Value;
            float whizDist = Settings.WhizEnabled.Value ? Settings.WhizDistance.Value : 0f;
            // Beyond the larger of the impact and whiz radii, neither effect is possible.
            if (miss > Mathf.Max(impactDist, whizDist)) return;

            // Cover check: raycast along the bullet path. A hit clearly before the player means cover
            // intercepted the round; a hit on the player's own rig counts as a very close pass.
            bool blocked = false;
            // The ray starts 0.25 m down the barrel. Any hit within 0.6 m of that start is ignored
            // below.
            Vector3 rayStart = muzzle + dirN * 0.25f;
            // Reaches 0.5 m past the closest point. With tAlong 10 the ray is 10.25 m long and
            // ends 10.5 m from the muzzle.
            float rayLen = Mathf.Max(0.1f, tAlong - 0.25f) + 0.5f;
            if (Physics.Raycast(rayStart, dirN, out RaycastHit hit, rayLen, ~0,
                    QueryTriggerInteraction.Ignore)
                && hit.distance > 0.6f)
            {
                // Striking the player's own rig is treated as a 0.1 m pass, almost full closeness.
                if (IsPlayerCollider(hit.collider))
                {
                    miss = Mathf.Min(miss, 0.1f);
                }
                else if (hit.distance + 0.25f < tAlong - 0.4f)
                {
                    // Reached only when the hit, measured from the muzzle (hit.distance + 0.25),
                    // lies over 0.4 m short of the closest point. The miss becomes the head-to-hit
                    // distance and tAlong moves to the hit, so the impulse and direction come from
                    // the cover.
                    blocked = true;
                    miss = Vector3.Distance(headPos, hit.point);
                    tAlong = hit.distance + 0.25f;
                }
            }

            float impulse = 0f;
            if (miss <= impactDist)
            {
                // Closeness is 1 at 0.25 m or less and 0 at impactDist. With impactDist 3 and miss
                // 1: 1 - 0.75/2.75 = 0.727, squared 0.529, times 0.6 gives an impulse of about
                // 0.32 times Intensity.
                float closeness = 1f - Mathf.Clamp01(Mathf.Max(0f, miss - 0.25f) / Mathf.Max(0.1f, impactDist - 0.25f));
                impulse = closeness * closeness * 0.6f * Settings.Intensity.Value;
            }

            // Blocked rounds never whiz. The whiz test uses the miss as adjusted by the cover
            // check.
            bool whiz = Settings.WhizEnabled.Value && !blocked && miss <= whizDist;
            if (impulse <= 0f && !whiz) return;

            // Clamped so the point is never placed behind the muzzle.
            Vector3 impact = muzzle + dirN * Mathf.Max(0f, tAlong);

            Vector3 toBullet = impact - headPos;
            // _cam is filled in by UpdateOverlay; until then the head's axes stand in.
            Transform cam = _cam != null ? _cam.transform : head;
            // Projects the head-to-impact offset onto the view's right and up axes, giving the
            // screen-side direction of the round.
            Vector2 dirV = new Vector2(Vector3.Dot(toBullet, cam.right), Vector3.Dot(toBullet, cam.up));
            if (dirV.sqrMagnitude > 1e-6f) dirV.Normalize();

            // Arrival is the travel time along the path, clamped to at most one second.
            var p = new Pending
            {
                Time = Time.unscaledTime + Mathf.Clamp(tAlong / speed, 0f, 1f),
                Impulse = impulse,
                Point = impact,
                Dir = dirV,
                Dist = miss,
                Whiz = whiz
            };
            if (_pending.Count < 64) _pending.Add(p);

            if (Settings.Debug.Value)
                MelonLogger.Msg("[Suppression] pass dist=" + miss.ToString("F2") + " impulse=" + impulse.ToString("F2")
                    + " whiz=" + whiz + " blocked=" + blocked + " speed=" + speed.ToString("F0"));
        }

        /// <summary>
        /// Energy saturates: each impulse is scaled by (1 - 0.35 × energy) and capped at 1.5. From
        /// energy 1.0, an impulse of 0.4 adds 0.26. Kick and pulse take the larger value rather
        /// than summing, and the direction offset adds up weighted and is clamped to length 1.
        /// </summary>
        private static void AddImpulse(float impulse, Vector2 dir)
        {
            _energy = Mathf.Min(1.5f, _energy + impulse * (1f - 0.35f * _energy));
            _kick = Mathf.Max(_kick, Mathf.Min(1f, impulse * 1.7f));
            _pulse = Mathf.Max(_pulse, Mathf.Min(1f, impulse * 1.6f));
            _dirOff = Vector2.ClampMagnitude(_dirOff + dir * Mathf.Min(1f, impulse * 1.5f), 1f);
            TriggerRing(impulse);
        }

        /// <summary>
        /// Forces a fresh camera and listener search after a load. Clearing _fxCam makes the volume
        /// layer be configured again for the new camera.
        /// </summary>
        public static void OnLevelLoaded()
        {
            _cam = null; _fxCam = null; _listener = null; _lp = null;
        }

        /// <summary>
        /// Clears the queue and all levels. _active is left set, so the next Tick finds the state
        /// idle and calls Deactivate to hide the outputs.
        /// </summary>
        public static void Reset()
        {
            _pending.Clear();
            _energy = 0f; _level = 0f; _kick = 0f; _pulse = 0f;
            _ringPeak = 0f;
            _cam = null; _fxCam = null; _listener = null; _lp = null;
            // Off the old camera, so the sounds under the root still play before the new one is found.
            if (_root != null) _root.transform.SetParent(null, false);
        }

        /// <summary>
        /// Runs every frame on unscaled time, so Time.timeScale does not slow decays or arrivals.
        /// </summary>
        public static void Tick()
        {
            float now = Time.unscaledTime;
            float dt = Time.unscaledDeltaTime;

            // 1. Dispatch shots whose projectile has arrived.
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                // Walks backwards so RemoveAt does not shift entries still to be visited.
                Pending p = _pending[i];
                if (p.Time > now) continue;
                _pending.RemoveAt(i);
                if (p.Impulse > 0f) AddImpulse(p.Impulse, p.Dir);
                if (p.Whiz) PlayWhiz(p.Point, p.Dist);
            }

            // Idle only when every envelope is at or near zero. Otherwise the outputs keep being
            // updated.
            bool idle = _energy <= 0.0005f && _level <= 0.001f && _kick <= 0.001f
                        && _pulse <= 0.002f && _ringPeak <= 0f;
            if (idle)
            {
                if (_active) Deactivate();
                return;
            }
            _active = true;

            // 2. Energy decays toward zero; the higher the energy, the slower it decays.
            float scale = 3f / Mathf.Max(0.5f, Settings.VisualSeconds.Value);
            // With VisualSeconds 3, scale is 1: decay is 0.40/s at zero energy and 0.14/s at
            // energy 1 or more. VisualSeconds 6 halves both. The 0.5 s floor caps the scale at 6.
            float decayRate = Mathf.Lerp(0.40f, 0.14f, Mathf.Clamp01(_energy)) * scale;
            _energy = Mathf.Max(0f, _energy - decayRate * dt);

            // 3. Fast-tracking level (eased), so the tunnel closes within a beat of the shot landing.
            float target = Mathf.Clamp01(_energy);
            // Rises at a fixed 7/s but falls at 1.4 × scale. The 1 - exp(-rate·dt) step keeps
            // easing independent of frame rate; at 7/s and 90 fps it closes about 7.5% of the gap
            // per frame.
            float rate = target > _level ? 7f : 1.4f * scale;
            _level += (target - _level) * (1f - Mathf.Exp(-rate * dt));

            // 4. Pulses.
            _kick = Mathf.Max(0f, _kick - dt / Mathf.Max(0.2f, Settings.MuffleSeconds.Value));
            // Exponential decay at 6/s, a half-life of about 0.12 s, then snapped to zero below
            // the idle threshold.
            _pulse *= Mathf.Exp(-6f * dt);
            if (_pulse < 0.002f) _pulse = 0f;
            // Pulls the direction offset back to center at a rate of 2.5/s.
            _dirOff = Vector2.Lerp(_dirOff, Vector2.zero, 1f - Mathf.Exp(-2.5f * dt));

            // 5. Outputs.
            UpdateOverlay(_level, _pulse);
            // Runs after UpdateOverlay, which may have just found _cam; UpdatePostFx reads it to
            // set up the volume layer.
            UpdatePostFx(_level, _pulse);
            UpdateAudio(_level);
            UpdateRing(dt);
            UpdateHeart(_level, now);
        }

        /// <summary>
        /// Zeroes every level and hides or stops each output that exists. Queued shots are kept,
        /// and a later arrival restarts the effects.
        /// </summary>
        private static void Deactivate()
        {
            _active = false;
            _level = 0f; _energy = 0f; _kick = 0f; _pulse = 0f;
            _ringPeak = 0f;
            if (_vig != null) _vig.enabled = false;
            if (_dark != null) _dark.enabled = false;
            if (_lp != null) _lp.enabled = false;
            if (_ring != null && _ring.isPlaying) _ring.Stop();
            if (_volGo != null && _volGo.activeSelf) _volGo.SetActive(false);
        }

        // The camera that actually renders the player's view. At load, most cameras in the scene are
        // alive but disabled (decorations, mirrors), so requiring enabled+activeInHierarchy on the
        // pick is what finds the real one instead of the first MainCamera tag.
        private static Camera FindViewCamera()
        {
            // Skips null, disabled, inactive and render-texture cameras. Among the rest, the
            // greatest depth wins.
            var all = Camera.allCameras;
            Camera best = null;
            for (int i = 0; i < all.Length; i++)
            {
                Camera cam = all[i];
                if (cam == null || !cam.enabled || !cam.gameObject.activeInHierarchy) continue;
                // Cameras with a target texture draw off-screen, such as mirrors or screens.
                if (cam.targetTexture != null) continue;
                if (best == null || cam.depth > best.depth) best = cam;
                // At equal depth, a camera tagged MainCamera takes the pick.
                if (cam.CompareTag("MainCamera")) { if (best == null || cam.depth >= best.depth) best = cam; }
            }
            return best;
        }

        // ---------- visual overlay ----------

        private static bool _overlayReady;
        /// <summary>
        /// Parent of the overlay sprites and every audio source this class creates; it is moved
        /// under the view camera once one is found.
        /// </summary>
        private static GameObject _root;
        private static SpriteRenderer _vig, _dark;
        private static Camera _cam;
        /// <summary>
        /// Throttles camera searches to once per second.
        /// </summary>
        private static float _nextCamSearch;

        /// <summary>
        /// Builds the two sprite layers once. Darken sorts at 30000 under the vignette at 30001;
        /// both start hidden until UpdateOverlay gives them alpha.
        /// </summary>
        private static void EnsureOverlay()
        {
            if (_overlayReady) return;
            _overlayReady = true;

            EnsureRoot();

            var vigGo = new GameObject("vignette") { layer = 2 };
            vigGo.transform.SetParent(_root.transform, false);
            _vig = vigGo.AddComponent<SpriteRenderer>();
            _vig.sprite = MakeVignetteSprite(128);
            _vig.sortingOrder = 30001;
            _vig.enabled = false;

            var darkGo = new GameObject("darken") { layer = 2 };
            darkGo.transform.SetParent(_root.transform, false);
            _dark = darkGo.AddComponent<SpriteRenderer>();
            _dark.sprite = MakeSolidSprite();
            _dark.sortingOrder = 30000;
            _dark.enabled = false;
        }

        private static void EnsureRoot()
        {
            // Shared by the overlay, ring, whiz and heartbeat objects. DontDestroyOnLoad keeps it,
            // and its children, across scene loads.
            if (_root != null) return;
            _root = new GameObject("Suppression_Overlay");
            UnityEngine.Object.DontDestroyOnLoad(_root);
        }

        // The overlay lives ON TOP of the player's eyes: it parents itself to the view camera so it
        // rides the head every frame, with the quad sized from the camera FOV so it always covers the
        // view edge-to-edge.
        private static void UpdateOverlay(float s, float pulse)
        {
            EnsureOverlay();

            float now = Time.unscaledTime;
            // A camera that is missing or has gone inactive triggers a search, at most once per
            // second.
            if (_cam == null || !_cam.gameObject.activeInHierarchy)
            {
                if (now >= _nextCamSearch)
                {
                    _nextCamSearch = now + 1f;
                    _cam = FindViewCamera();
                    if (_cam != null)
                        MelonLogger.Msg("[Suppression] view camera: " + _cam.name + " fov=" + _cam.fieldOfView
                                        + " aspect=" + _cam.aspect + " near=" + _cam.nearClipPlane);
                }
            }
            if (_cam == null) return;

            Transform camT = _cam.transform;
            // Reparents only when the camera changes, placing the root 0.3 m in front of it and
            // facing the same way.
            if (_root.transform.parent != camT)
            {
                _root.transform.SetParent(camT, false);
                _root.transform.localPosition = new Vector3(0f, 0f, 0.3f);
                _root.transform.localRotation = Quaternion.identity;
            }

            // Quad sized from FOV at the overlay's 0.3 m distance, with 30% bleed past the vertical
            // edge; the width follows the camera aspect.
            float fov = Mathf.Clamp(_cam.fieldOfView, 30f, 140f);
            // At 90° FOV, tan 45° = 1, so h = 2 × 0.3 × 1.3 = 0.78 m times OverlayScale. At aspect
            // 1.8, w = 1.40 m. The sprites are one unit square, so these scales are their sizes.
            float h = 2f * 0.3f * Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad) * 1.3f * Settings.OverlayScale.Value;
            float w = h * Mathf.Clamp(_cam.aspect, 1f, 2.4f);
            Vector3 quad = new Vector3(w, h, 1f);

            // The vignette also takes a quarter of the pulse; the darkening follows the level
            // only.
            float vigA = Mathf.Clamp01((s + 0.25f * pulse) * Settings.Vignette.Value);
            float darkA = Mathf.Clamp01(s * Settings.Darken.Value);

            // Shift the vignette away from the incoming fire so that side darkens more.
            Vector2 o = _dirOff * (Settings.DirVignette.Value * 0.08f);
            // Moves the vignette opposite to the offset. With DirVignette 1 and a full-length
            // offset, the shift is 8% of the quad's width and height.
            _vig.transform.localPosition = new Vector3(-o.x * w, -o.y * h, 0f);
            _vig.transform.localScale = quad;
            _dark.transform.localScale = quad;

            _vig.color = new Color(0f, 0f, 0f, vigA);
            _dark.color = new Color(0f, 0f, 0f, darkA);
            // Near-invisible alphas disable the renderers instead of drawing them.
            _vig.enabled = vigA > 0.003f;
            _dark.enabled = darkA > 0.003f;
        }

        // ---------- URP post effects (lens blur / contrast / desaturation) ----------

        private static bool _volReady, _volFailed;
        private static GameObject _volGo;
        private static Volume _volume;
        private static VolumeProfile _profile;
        private static ColorAdjustments _colorAdjust;
        private static DepthOfField _dof;
        private static ChromaticAberration _chroma;
        private static LensDistortion _lens;
        private static Camera _fxCam;
        /// <summary>
        /// Last settings signature applied. Starting at -1 makes the first UpdatePostFx apply the
        /// profile for ordinary settings.
        /// </summary>
        private static float _fxSig = -1f;
        /// <summary>
        /// Messages already logged by WarnOnce.
        /// </summary>
        private static readonly HashSet<string> _warned = new HashSet<string>();

        private static void WarnOnce(string msg) { if (_warned.Add(msg)) MelonLogger.Warning("[Suppression] " + msg); }

        /// <summary>
        /// One attempt only: a failure sets _volFailed and post effects stay off afterwards. The
        /// volume starts at weight 0 and priority 500. Each component is added without overrides;
        /// SetParam turns on override per parameter.
        /// </summary>
        private static void EnsureVolume()
        {
            if (_volReady || _volFailed) return;
            try
            {
                _volGo = new GameObject("Suppression_Volume");
                UnityEngine.Object.DontDestroyOnLoad(_volGo);
                _volume = _volGo.AddComponent<Volume>();
                _volume.isGlobal = true;
                _volume.priority = 500f;
                _volume.weight = 0f;

                _profile = ScriptableObject.CreateInstance<VolumeProfile>();
                _profile.hideFlags = HideFlags.DontUnloadUnusedAsset;
                _colorAdjust = _profile.Add<ColorAdjustments>(false);
                _dof = _profile.Add<DepthOfField>(false);
                _chroma = _profile.Add<ChromaticAberration>(false);
                _lens = _profile.Add<LensDistortion>(false);
                _volume.sharedProfile = _profile;
                _volReady = true;
                MelonLogger.Msg("[Suppression] post-effect volume created.");
            }
            catch (Exception e)
            {
                _volFailed = true;
                MelonLogger.Warning("[Suppression] post effects unavailable: " + e.Message);
            }
        }

        // Puts the volume on a layer that the camera's URP volume mask includes, and turns on
        // renderPostProcessing for the camera if it is off.
        private static void ConfigureVolumeLayer(Camera cam)
        {
            try
            {
                var data = cam.GetComponent<UniversalAdditionalCameraData>();
                if (data == null) { MelonLogger.Warning("[Suppression] camera has no URP camera data, using layer 0."); _volGo.layer = 0; return; }
                // If the mask is empty or includes layer 0, layer 0 is used. Otherwise the lowest
                // set bit is used, so mask 8 puts the volume on layer 3.
                int mask = data.volumeLayerMask.value;
                bool rpp = data.renderPostProcessing;
                MelonLogger.Msg("[Suppression] camera post-processing=" + rpp + " volumeMask=" + mask);
                // Post-processing is switched on for the camera so the volume has an effect.
                if (!rpp) data.renderPostProcessing = true;
                int layer = 0;
                if (mask != 0 && (mask & 1) == 0)
                {
                    for (int b = 0; b < 32; b++) { if ((mask & (1 << b)) != 0) { layer = b; break; } }
                }
                _volGo.layer = layer;
            }
            catch (Exception e)
            {
                MelonLogger.Warning("[Suppression] volume layer setup failed: " + e.Message);
            }
        }

        // Sets .value and .overrideState on a VolumeParameter via reflection.
        private static void SetParam(object comp, string name, object value)
        {
            if (comp == null) return;
            try
            {
                // Reads the named VolumeParameter property, then writes its value. Strings are
                // parsed into enum types, as "Gaussian" is for the mode, and other values go
                // through Convert.ChangeType.
                PropertyInfo pp = comp.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                if (pp == null) { WarnOnce("missing property " + comp.GetType().Name + "." + name); return; }
                object p = pp.GetValue(comp, null);
                if (p == null) { WarnOnce("null parameter " + comp.GetType().Name + "." + name); return; }
                Type pt = p.GetType();
                PropertyInfo vp = pt.GetProperty("value", BindingFlags.Public | BindingFlags.Instance);
                PropertyInfo op = pt.GetProperty("overrideState", BindingFlags.Public | BindingFlags.Instance);
                if (vp == null) { WarnOnce("no value property on " + pt.Name); return; }
                object conv;
                if (vp.PropertyType.IsEnum) conv = Enum.Parse(vp.PropertyType, value.ToString());
                else conv = Convert.ChangeType(value, vp.PropertyType);
                vp.SetValue(p, conv, null);
                if (op != null) op.SetValue(p, true, null);
            }
            catch (Exception e)
            {
                WarnOnce("could not set " + name + ": " + e.Message);
            }
        }

        private static void ApplyProfile()
        {
            float blur = Settings.Blur.Value;
            float con = Settings.Contrast.Value;
            float desat = Settings.Desaturate.Value;
            float chr = Settings.Chroma.Value;
            float dist = Settings.Distortion.Value;

            // Blur maps gaussianEnd from 30 m down to 2.5 m and the radius from 0.6 to 1.5. At
            // blur 0.5 that gives 16.25 m and 1.05.
            _dof.active = blur > 0.01f;
            if (_dof.active)
            {
                SetParam(_dof, "mode", "Gaussian");
                SetParam(_dof, "gaussianStart", 0f);
                SetParam(_dof, "gaussianEnd", Mathf.Lerp(30f, 2.5f, Mathf.Clamp01(blur)));
                SetParam(_dof, "gaussianMaxRadius", Mathf.Lerp(0.6f, 1.5f, Mathf.Clamp01(blur)));
                SetParam(_dof, "highQualitySampling", false);
            }

            _colorAdjust.active = con > 0.01f || desat > 0.01f;
            if (_colorAdjust.active)
            {
                SetParam(_colorAdjust, "contrast", con);
                // Desaturation is sent as negative saturation.
                SetParam(_colorAdjust, "saturation", -desat);
            }

            _chroma.active = chr > 0.01f;
            if (_chroma.active) SetParam(_chroma, "intensity", Mathf.Clamp01(chr));

            // Distortion may be negative, so the magnitude decides whether the component is
            // active; the value is clamped to ±1.
            _lens.active = Mathf.Abs(dist) > 0.01f;
            if (_lens.active) SetParam(_lens, "intensity", Mathf.Clamp(dist, -1f, 1f));
        }

        private static void UpdatePostFx(float level, float pulse)
        {
            // The pulse adds up to 0.35 on top of the level, so one close round flashes the
            // effects even at a low level.
            float w = Settings.PostFx.Value ? Mathf.Clamp01(level + 0.35f * pulse) : 0f;
            if (w < 0.004f)
            {
                // At near-zero weight, the volume object is switched off rather than left at
                // weight 0.
                if (_volReady && _volGo.activeSelf) _volGo.SetActive(false);
                return;
            }

            EnsureVolume();
            if (!_volReady) return;

            if (!_volGo.activeSelf) _volGo.SetActive(true);
            // The layer and camera data are set up again only when the view camera changes.
            if (_cam != null && _cam != _fxCam) { _fxCam = _cam; ConfigureVolumeLayer(_cam); }

            // Re-apply the profile only when a setting actually changed.
            float sig = Settings.Blur.Value * 1.0f + Settings.Contrast.Value * 0.013f + Settings.Desaturate.Value * 0.0171f
                        + Settings.Chroma.Value * 3.1f + Settings.Distortion.Value * 5.3f;
            if (Mathf.Abs(sig - _fxSig) > 1e-4f) { _fxSig = sig; ApplyProfile(); }

            // Weight scales every override in the profile together.
            _volume.weight = w;
        }

        // ---------- audio muffle ----------

        private static bool _audioReady;
        private static AudioListener _listener;
        private static AudioLowPassFilter _lp;
        private static AudioSource _ring;
        /// <summary>
        /// Throttles listener searches to once per second.
        /// </summary>
        private static float _nextListenerSearch;

        // Ringing tone after close rounds: peak strength, age and duration of the current burst.
        private static float _ringPeak, _ringAge, _ringDur;

        /// <summary>
        /// The ring source is built once. The listener is searched until found, and its existing
        /// low-pass filter is reused or one is added, starting disabled at 22 kHz.
        /// </summary>
        private static void EnsureAudio()
        {
            if (!_audioReady)
            {
                _audioReady = true;
                EnsureRoot();

                var ringGo = new GameObject("ring");
                ringGo.transform.SetParent(_root.transform, false);
                _ring = ringGo.AddComponent<AudioSource>();
                _ring.clip = GenRing();
                _ring.loop = true;
                _ring.playOnAwake = false;
                _ring.spatialBlend = 0f;
                _ring.volume = 0f;
                // Keeps the ring and its routing out of the listener's low-pass muffle and out of
                // reverb zones.
                _ring.bypassListenerEffects = true;
                _ring.bypassReverbZones = true;
            }

            // Look up the listener lazily: at init (and after a level load) there may be none yet.
            float now = Time.unscaledTime;
            if (_listener == null || _lp == null)
            {
                if (now >= _nextListenerSearch)
                {
                    _nextListenerSearch = now + 1f;
                    _listener = UnityEngine.Object.FindObjectOfType<AudioListener>();
                    if (_listener != null)
                    {
                        _lp = _listener.gameObject.GetComponent<AudioLowPassFilter>();
                        if (_lp == null) _lp = _listener.gameObject.AddComponent<AudioLowPassFilter>();
                        _lp.lowpassResonanceQ = 1f;
                        _lp.cutoffFrequency = 22000f;
                        _lp.enabled = false;
                        MelonLogger.Msg("[Suppression] audio listener: " + _listener.name);
                    }
                }
            }
        }

        private static void UpdateAudio(float level)
        {
            EnsureAudio();
            if (_lp == null) return;

            // Muffle tracks the (fast-eased) level directly; the kick just rides on max().
            float m = Mathf.Clamp01(Settings.MuffleStrength.Value * Mathf.Max(level * 1.2f, _kick));
            if (m > 0.02f)
            {
                float minHz = Mathf.Clamp(Settings.MuffleMinHz.Value, 200f, 8000f);
                // Interpolates the cutoff in log space. With m 0.5 (0.5^0.8 = 0.574) and minHz
                // 500, the cutoff is about 2.5 kHz.
                float f = Mathf.Exp(Mathf.Lerp(Mathf.Log(22000f), Mathf.Log(minHz), Mathf.Pow(m, 0.8f)));
                _lp.enabled = true;
                _lp.cutoffFrequency = f;
            }
            else
            {
                _lp.enabled = false;
            }
        }

        // ---------- ringing tone after close rounds ----------

        // Envelope of the burst at its age: 40 ms linear attack, then a (1 - age/dur)^1.5 falloff.
        private static float RingEnv(float age, float dur)
        {
            // Example with dur 1: at age 0.02 the result is 0.5 × 0.98 × 0.99 ≈ 0.49; at age 0.5
            // it is 0.5 × 0.707 ≈ 0.35.
            if (dur <= 0f || age >= dur) return 0f;
            float attack = Mathf.Clamp01(age / 0.04f);
            float rem = 1f - age / dur;
            return attack * rem * Mathf.Sqrt(rem);
        }

        private static void TriggerRing(float impulse)
        {
            // An impulse of 0.6, the most a shot gives at Intensity 1, maps to strength 1.
            // Impulses under 0.09 fall below the 0.15 threshold.
            float strength = Mathf.Clamp01(impulse / 0.6f);
            if (strength < 0.15f) return;   // weak rounds don't ring
            strength = Mathf.Pow(strength, 1.3f);
            float current = _ringPeak * RingEnv(_ringAge, _ringDur);
            if (strength < current) return;  // a weaker round doesn't replace a louder ring still going

            _ringPeak = strength;
            _ringAge = 0f;
            // Lasts 60% to 100% of RingSeconds depending on strength, never under 0.15 s.
            _ringDur = Mathf.Max(0.15f, Settings.RingSeconds.Value) * (0.6f + 0.4f * strength);
        }

        private static void UpdateRing(float dt)
        {
            // Once the envelope drops below 0.001, the peak is cleared and the loop stops, which
            // lets Tick reach idle.
            if (_ringPeak <= 0f) return;
            _ringAge += dt;
            float env = RingEnv(_ringAge, _ringDur);

            EnsureAudio();
            if (_ring == null) return;
            if (env <= 0.001f)
            {
                _ringPeak = 0f;
                if (_ring.isPlaying) _ring.Stop();
                return;
            }

            float vol = Settings.RingVolume.Value * _ringPeak * env;
            // Tiny volumes leave the source's current state and volume unchanged.
            if (vol > 0.0005f)
            {
                if (!_ring.isPlaying) _ring.Play();
                _ring.volume = vol;
            }
        }

        /// <summary>
        /// Pool of positional sources, used round-robin.
        /// </summary>
        private static readonly List<AudioSource> _whizSources = new List<AudioSource>();
        private static AudioClip[] _whizClips;
        private static int _whizNext;

        private static void EnsureWhiz()
        {
            if (_whizClips != null) return;
            EnsureRoot();
            // Four clip variants from fixed seeds 1 to 4, so the same clips are built each time.
            _whizClips = new AudioClip[] { GenWhiz(1), GenWhiz(2), GenWhiz(3), GenWhiz(4) };
            for (int i = 0; i < 6; i++)
            {
                var go = new GameObject("whiz" + i);
                go.transform.SetParent(_root.transform, false);
                var s = go.AddComponent<AudioSource>();
                s.playOnAwake = false;
                s.loop = false;
                // Fully 3D with linear rolloff from 1 m to 45 m and no doppler.
                s.spatialBlend = 1f;
                s.dopplerLevel = 0f;
                s.rolloffMode = AudioRolloffMode.Linear;
                s.minDistance = 1f;
                s.maxDistance = 45f;
                _whizSources.Add(s);
            }
        }

        private static void PlayWhiz(Vector3 point, float dist)
        {
            if (!Settings.WhizEnabled.Value) return;
            EnsureWhiz();
            if (_whizSources.Count == 0) return;
            AudioSource s = _whizSources[_whizNext];
            _whizNext = (_whizNext + 1) % _whizSources.Count;
            // With WhizDistance 4, a 1 m pass gives 0.85. At 4 m the raw value is 0.1, which is
            // clamped up to 0.15.
            float prox = Mathf.Clamp(1.1f - dist / Mathf.Max(1f, Settings.WhizDistance.Value), 0.15f, 1f);
            // With all six sources busy, the oldest sound is cut off and its source reused.
            s.Stop();
            s.transform.position = point; // fixed at the closest point of the bullet's path
            s.clip = _whizClips[UnityEngine.Random.Range(0, _whizClips.Length)];
            s.pitch = UnityEngine.Random.Range(0.92f, 1.12f);
            s.volume = Mathf.Clamp01(Settings.Whiz.Value * prox);
            s.Play();
        }

        // ---------- heartbeat ----------

        private static AudioSource _heart;
        private static float _heartNext;

        private static void UpdateHeart(float level, float now)
        {
            float amt = Settings.Heart.Value;
            // Beats start only above level 0.3. When beats stop, nothing else is done, since the
            // clip is a single non-looping beat.
            if (amt <= 0.001f || level < 0.3f) return;

            if (_heart == null)
            {
                EnsureRoot();
                var go = new GameObject("heart");
                go.transform.SetParent(_root.transform, false);
                _heart = go.AddComponent<AudioSource>();
                _heart.clip = GenHeart();
                _heart.loop = false;
                _heart.playOnAwake = false;
                _heart.spatialBlend = 0f;
                _heart.bypassListenerEffects = true;
                _heart.bypassReverbZones = true;
            }

            if (now < _heartNext) return;

            // Level 0.3 gives about 88 bpm, a beat every 0.68 s. Level 1 gives 125 bpm, every 0.48
            // s.
            float bpm = Mathf.Lerp(72f, 125f, Mathf.Clamp01(level));
            _heartNext = now + 60f / bpm;
            // Loudness rises from 0.15 × Heart at level 0.3 to full Heart at about level 0.87.
            _heart.volume = Mathf.Clamp01(amt * Mathf.Clamp01((level - 0.2f) * 1.5f));
            _heart.Play();
        }

        // ---------- sprite / clip generation ----------

        private static float Smooth(float e0, float e1, float x)
        {
            // Smoothstep between e0 and e1; callers must pass distinct edges.
            float v = Mathf.Clamp01((x - e0) / (e1 - e0));
            return v * v * (3f - 2f * v);
        }

        private static Sprite MakeVignetteSprite(int size)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Pixel centers mapped to the range -0.5 to 0.5, so corners sit at about
                    // 0.707, beyond the 0.62 full-dark radius.
                    float dx = (x + 0.5f) / size - 0.5f;
                    float dy = (y + 0.5f) / size - 0.5f;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // tunnel edge — clear out to 0.22, fully dark from 0.62 texture widths from the centre
                    float a = Smooth(0.22f, 0.62f, d);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            }
            return FinishSprite(tex);
        }

        private static Sprite MakeSolidSprite()
        {
            // Plain white, so the SpriteRenderer color sets both tint and alpha.
            var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            for (int y = 0; y < 4; y++)
                for (int x = 0; x < 4; x++) tex.SetPixel(x, y, Color.white);
            return FinishSprite(tex);
        }

        private static Sprite FinishSprite(Texture2D tex)
        {
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            // Keeps the texture from being freed when assets are unloaded.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            tex.Apply(false);
            // Pixels-per-unit equals the width, so every sprite is one unit square and the
            // overlay's localScale is its size in metres.
            Sprite s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), tex.width);
            s.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return s;
        }

        private static AudioClip GenRing()
        {
            // High ringing tone pair (7.2 kHz and 5 kHz) with a slow amplitude wobble on the lower one.
            const int rate = 44100; const float dur = 2.0f;
            // Two seconds at 44.1 kHz is 88,200 mono samples, played on loop.
            int n = (int)(rate * dur);
            var d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)rate;
                float vib = 0.85f + 0.15f * Mathf.Sin(2f * Mathf.PI * 1.5f * t);
                float tone = 0.55f * Mathf.Sin(2f * Mathf.PI * 7200f * t)
                           + 0.35f * Mathf.Sin(2f * Mathf.PI * 5000f * t) * vib;
                // The peak stays at or under (0.55 + 0.35) × 0.6 = 0.54.
                d[i] = tone * 0.6f;
            }
            var clip = AudioClip.Create("ss_ring", n, 1, rate, false);
            clip.SetData(d, 0);
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return clip;
        }

        private static AudioClip GenHeart()
        {
            const int rate = 44100; const float dur = 0.42f;
            int n = (int)(rate * dur);
            var d = new float[n];
            float peak = 0.0001f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)rate;
                // Two thumps, "lub" at 0 s and "dub" 0.17 s later, each with a fast 400/s attack
                // and exponential decay. They carry 62 Hz and 52 Hz sines, the second at 75%
                // strength.
                float b1 = Mathf.Exp(-t * 26f) * (1f - Mathf.Exp(-t * 400f));
                float t2 = t - 0.17f;
                float b2 = t2 > 0f ? Mathf.Exp(-t2 * 30f) * (1f - Mathf.Exp(-t2 * 400f)) * 0.75f : 0f;
                float s = Mathf.Sin(2f * Mathf.PI * 62f * t) * b1 + Mathf.Sin(2f * Mathf.PI * 52f * Mathf.Max(0f, t2)) * b2;
                d[i] = s;
                float a = Mathf.Abs(s);
                if (a > peak) peak = a;
            }
            // Scales the clip so its loudest sample is 0.9.
            float k = 0.9f / peak;
            for (int i = 0; i < n; i++) d[i] *= k;
            var clip = AudioClip.Create("ss_heart", n, 1, rate, false);
            clip.SetData(d, 0);
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return clip;
        }

        private static AudioClip GenWhiz(int seed)
        {
            const int rate = 44100; const float dur = 0.4f;
            int n = (int)(rate * dur);
            var d = new float[n];
            // A seeded generator makes each variant the same on every run.
            var rng = new System.Random(seed * 977);
            float lp1 = 0f, lp2 = 0f;
            // The band sweeps from 4.2–5.4 kHz down to 1.5–2.0 kHz, easing along u^0.7.
            float fromHz = 4200f + (float)rng.NextDouble() * 1200f;
            float toHz = 1500f + (float)rng.NextDouble() * 500f;
            const float Q = 0.22f;
            float peak = 0.0001f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)rate;
                float u = t / dur;
                float white = (float)(rng.NextDouble() * 2.0 - 1.0);
                float fc = Mathf.Lerp(fromHz, toHz, Mathf.Pow(u, 0.7f));
                // A Chamberlin state-variable filter: lp2 is the band-pass output used below, lp1
                // the low-pass state, and Q its damping.
                float fcoef = 2f * Mathf.Sin(Mathf.PI * fc / rate);
                float hp = white - lp1 - Q * lp2;
                lp2 += fcoef * hp;
                lp1 += fcoef * lp2;
                float env = Mathf.Exp(-t * 9f) * (1f - Mathf.Exp(-t * 250f));
                // A white-noise crack lasting the first 12 ms gives the sharp onset.
                float crack = t < 0.012f ? white * Mathf.Exp(-t * 350f) * 0.9f : 0f;
                float s = lp2 * env + crack;
                d[i] = s;
                float a = Mathf.Abs(s);
                if (a > peak) peak = a;
            }
            // Scales the clip so its loudest sample is 0.85.
            float k = 0.85f / peak;
            for (int i = 0; i < n; i++) d[i] *= k;
            var clip = AudioClip.Create("ss_whiz" + seed, n, 1, rate, false);
            clip.SetData(d, 0);
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return clip;
        }
    }
}

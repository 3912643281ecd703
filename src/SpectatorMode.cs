/*
 * Runs two camera modes for the player: a death spectator mode entered through Enter, and a free
 * camera toggled by ToggleFreeCam. Only one mode can be on at a time, because Enter closes an open
 * free camera and ToggleFreeCam does nothing while spectating. Both modes switch off the player's
 * movement and mouse look, create a separate high-depth camera and disable the main one. Update
 * then flies that camera from per-frame input and, while spectating, watches the respawn keys.
 * Respawn, ExitFreeCam and Cancel each destroy the extra camera, re-enable the main camera and
 * reset the shared HUD prompts.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace AnarchyMode
{
    // Free camera + respawn after death.
    internal sealed class SpectatorMode
    {
        /// <summary>
        /// Receives the respawn and heal prompt visibility and the status text on every mode
        /// change.
        /// </summary>
        private readonly Hud _hud;

        private GameObject _cameraObject;
        private Camera _camera;
        /// <summary>
        /// Holds the camera that CreateCamera disabled, so DestroyCamera can switch it back on;
        /// paired with _hadMainCamera.
        /// </summary>
        private Camera _mainCamera;
        /// <summary>
        /// Set when either mode starts and cleared on every exit path; it is the player whose
        /// controls get handed back.
        /// </summary>
        private Player _player;
        /// <summary>
        /// Yaw and pitch are Euler degrees for the free camera; pitch is clamped to ±85 so the view
        /// cannot flip past straight up or down.
        /// </summary>
        private float _yaw;
        private float _pitch;
        private bool _hadMainCamera;
        /// <summary>
        /// Picks the facing after a respawn and the outdoor location used for a surface respawn.
        /// </summary>
        private readonly System.Random _rng = new System.Random();

        internal bool Active { get; private set; }
        internal bool FreeCam { get; private set; }
        /// <summary>
        /// Falls back to Camera.main when no free camera exists, so callers get whichever camera is
        /// currently rendering (or null if neither exists).
        /// </summary>
        internal Camera ActiveCamera => _camera != null ? _camera : Camera.main;

        internal SpectatorMode(Hud hud)
        {
            _hud = hud;
        }

        /// <summary>
        /// Ignored when already spectating or when there is no player. The player is revived to
        /// full health and nerve before input is disabled, so the body stays alive while the camera
        /// roams. Setup errors are only logged, and the camera and HUD still switch over.
        /// </summary>
        internal void Enter(Player player)
        {
            if (Active || player == null)
            {
                return;
            }
            if (FreeCam)
            {
                ExitFreeCam();
            }

            Active = true;
            _player = player;

            try
            {
                player.isDead = false;
                player.ResetHealthToMaximum();
                player.ResetNerveToMaximum();
                player.EnablePlayerMovement(false, true);
                player.EnablePlayerMouseLook(false, false);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("Spectator player setup: " + e.Message);
            }

            // Starts 2.5 units above the player's feet, facing the player's heading; pitch starts
            // level.
            CreateCamera(player.transform.position + Vector3.up * 2.5f, player.transform.eulerAngles.y);

            _hud.SetRespawnVisible(true);
            _hud.SetHealVisible(false);
            _hud.SetStatus("YOU ARE DEAD - F5: SURFACE | F: PLACE HERE | RMB: LOOK", 999f);
            Plugin.Logger.LogInfo("Spectator mode entered");
        }

        /// <summary>
        /// Ignored during death spectating; otherwise a second call closes an open free camera. A
        /// missing or dead player cannot enter. Unlike spectator mode, the heal prompt stays
        /// visible and the respawn prompt is hidden.
        /// </summary>
        internal void ToggleFreeCam(Player player)
        {
            if (Active)
            {
                return;
            }
            if (FreeCam)
            {
                ExitFreeCam();
                return;
            }
            if (player == null || player.isDead)
            {
                return;
            }

            FreeCam = true;
            _player = player;

            try
            {
                player.EnablePlayerMovement(false, true);
                player.EnablePlayerMouseLook(false, false);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("FreeCam player setup: " + e.Message);
            }

            // Starts at about eye height, 1.7 units above the player's position.
            CreateCamera(player.transform.position + Vector3.up * 1.7f, player.transform.eulerAngles.y);
            _hud.SetRespawnVisible(false);
            _hud.SetHealVisible(true);
            _hud.SetStatus("FREECAM - V: EXIT | WASD: MOVE | SPACE/CTRL: UP/DOWN | RMB: LOOK", 999f);
            Plugin.Logger.LogInfo("FreeCam entered");
        }

        internal void Update(float dt)
        {
            if (!(Active || FreeCam) || _cameraObject == null)
            {
                return;
            }

            // Unscaled time ignores Time.timeScale, so the camera keeps its speed while game time
            // is slowed or paused.
            float realDt = Time.unscaledDeltaTime;

            if (Active)
            {
                // Keys are parsed from config every frame, so edits apply at once; unrecognised
                // names fall back to F5 and F.
                KeyCode respawnKey = ParseKey(ModConfig.RespawnKey.Value, KeyCode.F5);
                KeyCode respawnHereKey = ParseKey(ModConfig.RespawnHereKey.Value, KeyCode.F);
                if (Input.GetKeyDown(respawnKey))
                {
                    Respawn();
                    // Respawn destroys the camera object, so returning here keeps the code below
                    // from using it after it is gone.
                    return;
                }
                if (Input.GetKeyDown(respawnHereKey))
                {
                    // The camera's position is passed on and then snapped down to the first
                    // surface below it.
                    Respawn(_cameraObject.transform.position);
                    return;
                }

                // Keep the dead player at full health while spectating.
                if (_player != null)
                {
                    try
                    {
                        // Revives the player whenever health drops under 1 or the dead flag is set
                        // again while spectating; errors are swallowed so the camera keeps
                        // working.
                        if (_player.currentHealth < 1f || _player.isDead)
                        {
                            _player.isDead = false;
                            _player.ResetHealthToMaximum();
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // Looking needs the right mouse button held because the cursor stays unlocked and
            // visible. Each axis unit turns the view 3.2 degrees.
            if (Input.GetMouseButton(1))
            {
                _yaw += Input.GetAxis("Mouse X") * 3.2f;
                _pitch -= Input.GetAxis("Mouse Y") * 3.2f;
                _pitch = Mathf.Clamp(_pitch, -85f, 85f);
            }

            _cameraObject.transform.rotation = Quaternion.Euler(_pitch, _yaw, 0f);

            // Forward includes pitch, so W flies where the camera looks; right uses yaw only, so
            // strafing stays level.
            Vector3 forward = Quaternion.Euler(_pitch, _yaw, 0f) * Vector3.forward;
            Vector3 right = Quaternion.Euler(0f, _yaw, 0f) * Vector3.right;
            Vector3 move = forward * Input.GetAxisRaw("Vertical") + right * Input.GetAxisRaw("Horizontal");
            if (Input.GetKey(KeyCode.Space))
            {
                move += Vector3.up;
            }
            if (Input.GetKey(KeyCode.LeftControl))
            {
                move += Vector3.down;
            }

            // The threshold skips normalising a near-zero vector. Normalising keeps diagonals from
            // being faster: W+D+Space has length about 1.73 but moves at 13 units per second,
            // about 0.22 units per frame at 60 fps.
            if (move.sqrMagnitude > 0.001f)
            {
                // Hold shift to move faster.
                float speed = Input.GetKey(KeyCode.LeftShift) ? 45f : 13f;
                _cameraObject.transform.position += move.normalized * (speed * realDt);
            }
        }

        /// <summary>
        /// Surface respawn: the position comes from FindSpawnPosition instead of the camera.
        /// </summary>
        internal void Respawn()
        {
            Respawn(null);
        }

        /// <summary>
        /// Works only in spectator mode. A given position is snapped to the ground; null means a
        /// random outdoor spot. The player gets a random facing of 0 to 360 degrees. Even if
        /// restoring the player throws, the teardown below still ends the mode.
        /// </summary>
        private void Respawn(Vector3? atPosition)
        {
            if (!Active || _player == null)
            {
                return;
            }

            try
            {
                Vector3 spawn = atPosition.HasValue ? SnapToGround(atPosition.Value) : FindSpawnPosition();
                _player.isDead = false;
                _player.ResetHealthToMaximum();
                _player.ResetNerveToMaximum();
                _player.SetPosition(spawn, Quaternion.Euler(0f, (float)_rng.NextDouble() * 360f, 0f));
                _player.EnablePlayerMovement(true, true);
                _player.EnablePlayerMouseLook(true, false);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError("Respawn: " + e);
            }

            DestroyCamera();
            _player = null;
            Active = false;
            FreeCam = false;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            _hud.SetRespawnVisible(false);
            _hud.SetHealVisible(true);
            _hud.SetStatus("RESPAWNED", 3f);
            Plugin.Logger.LogInfo("Player respawned");
        }

        /// <summary>
        /// Hands controls back, removes the camera and clears the status by passing empty text with
        /// zero duration.
        /// </summary>
        private void ExitFreeCam()
        {
            if (!FreeCam)
            {
                return;
            }
            if (_player != null)
            {
                try
                {
                    _player.EnablePlayerMovement(true, true);
                    _player.EnablePlayerMouseLook(true, false);
                }
                catch
                {
                }
            }
            DestroyCamera();
            _player = null;
            FreeCam = false;
            _hud.SetRespawnVisible(false);
            _hud.SetHealVisible(true);
            _hud.SetStatus("", 0f);
            Plugin.Logger.LogInfo("FreeCam exited");
        }

        /// <summary>
        /// Tears down either mode without respawning. Controls are handed back only when leaving
        /// the free camera; a spectating player's movement stays off. The status text is not
        /// touched.
        /// </summary>
        internal void Cancel()
        {
            if (FreeCam && _player != null)
            {
                try
                {
                    _player.EnablePlayerMovement(true, true);
                    _player.EnablePlayerMouseLook(true, false);
                }
                catch
                {
                }
            }
            DestroyCamera();
            _player = null;
            Active = false;
            FreeCam = false;
            _hud.SetRespawnVisible(false);
            _hud.SetHealVisible(true);
        }

        private void CreateCamera(Vector3 position, float yaw)
        {
            // When Camera.main is null, the game's camera controller camera is tried instead; any
            // exception there leaves it null.
            _mainCamera = Camera.main;
            if (_mainCamera == null)
            {
                try
                {
                    _mainCamera = CameraController.Instance?.cam;
                }
                catch
                {
                }
            }

            if (_mainCamera != null)
            {
                // The flag records that this class disabled the camera, so DestroyCamera
                // re-enables only a camera it switched off itself.
                _hadMainCamera = true;
                _mainCamera.enabled = false;
            }

            _cameraObject = new GameObject("AnarchyFreeCam");
            // Keeps the free camera alive across scene loads until DestroyCamera removes it.
            UnityEngine.Object.DontDestroyOnLoad(_cameraObject);
            _camera = _cameraObject.AddComponent<Camera>();
            _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.backgroundColor = new Color(0.02f, 0.02f, 0.03f, 1f);
            // Depth 200 draws this camera after cameras of lower depth. The solid near-black clear
            // colour fills any area that has no geometry.
            _camera.depth = 200f;
            _camera.nearClipPlane = 0.1f;
            _camera.farClipPlane = 1000f;
            _cameraObject.transform.position = position;
            _yaw = yaw;
            _pitch = 0f;
            _cameraObject.transform.rotation = Quaternion.Euler(_pitch, _yaw, 0f);

            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// Can run when nothing exists, since each step checks for null. The references are cleared
        /// even while Destroy is still pending.
        /// </summary>
        private void DestroyCamera()
        {
            if (_cameraObject != null)
            {
                UnityEngine.Object.Destroy(_cameraObject);
            }
            _cameraObject = null;
            _camera = null;

            if (_hadMainCamera && _mainCamera != null)
            {
                _mainCamera.enabled = true;
            }
            _hadMainCamera = false;
            _mainCamera = null;
        }

        private Vector3 FindSpawnPosition()
        {
            // Prefer an outdoor anchor so we respawn in the play area.
            try
            {
                // Gathers every outdoor location that has an anchor node and picks one at random.
                // If none exist or an error occurs, it falls back to half a unit above the player,
                // then to the world origin.
                var directory = CityData.Instance?.gameLocationDirectory;
                if (directory != null)
                {
                    var outdoors = new List<NewGameLocation>();
                    var it = directory.GetEnumerator();
                    while (it.MoveNext())
                    {
                        NewGameLocation loc = it.Current;
                        if (loc != null && loc.isOutside && loc.anchorNode != null)
                        {
                            outdoors.Add(loc);
                        }
                    }
                    if (outdoors.Count > 0)
                    {
                        NewGameLocation spot = outdoors[_rng.Next(outdoors.Count)];
                        // Snap down from the anchor node to the actual floor.
                        return SnapToGround(spot.anchorNode.position + Vector3.up * 0.2f);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("FindSpawnPosition: " + e.Message);
            }

            if (_player != null)
            {
                return _player.transform.position + Vector3.up * 0.5f;
            }
            return Vector3.zero;
        }

        private static KeyCode ParseKey(string value, KeyCode fallback)
        {
            // Matching is case-insensitive, so "f5" gives F5; any string that does not parse
            // yields the fallback.
            return Enum.TryParse(value, true, out KeyCode key) ? key : fallback;
        }

        // Raycast down to the first surface so respawns land on roads/floors.
        private static Vector3 SnapToGround(Vector3 position)
        {
            try
            {
                // Casts from 120 units above down for 300 units across all layers, ignoring
                // triggers. A point at y=10 is tested from y=130 to y=-170, and the result lands
                // 0.2 above the hit. A miss returns the input unchanged.
                if (Physics.Raycast(position + Vector3.up * 120f, Vector3.down, out RaycastHit hit, 300f, ~0, QueryTriggerInteraction.Ignore))
                {
                    return hit.point + Vector3.up * 0.2f;
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("SnapToGround: " + e.Message);
            }
            return position;
        }
    }
}

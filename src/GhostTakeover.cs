/*
 * Snapshots a PlayerGhost object's placement under its parent, the enabled flag of every renderer
 * beneath it, the active flag of every child object and of the root itself, and freezes any
 * Rigidbody on the root by making it kinematic and zeroing its velocity. Restore writes all of
 * that back and then forgets the snapshot. TakeOver must run before Restore, and _hasState links
 * the two: a null ghost or an exception during capture leaves it false, so Restore only clears the
 * fields. Each instance holds one snapshot, and calling TakeOver again replaces it.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace SoulOut
{
    public class GhostTakeover
    {
        /// <summary>
        /// The ghost whose snapshot is held; Restore sets it to null, and a null here makes Restore
        /// skip all object work.
        /// </summary>
        private PlayerGhost _pg;
        /// <summary>
        /// Active flag of the root only; Restore applies it last, and only when it differs from the
        /// current one.
        /// </summary>
        private bool _wasActive;
        private Transform _origParent;
        private Vector3 _origLocalPos;
        private Quaternion _origLocalRot;

        // Renderer + child visibility states
        private Renderer[] _renderers;
        /// <summary>
        /// Matches _renderers index for index; a renderer that was null at capture is recorded as
        /// false.
        /// </summary>
        private bool[] _rendererEnabled;
        private GameObject[] _childObjs;
        /// <summary>
        /// Matches _childObjs index for index.
        /// </summary>
        private bool[] _childActive;

        // Rigidbody suppression
        private bool _hadRb = false;
        private Rigidbody _rb;
        private bool _wasKinematic;
        /// <summary>
        /// Becomes true only after every capture step in TakeOver has finished, so an exception
        /// partway through never leads Restore to apply a half-taken snapshot.
        /// </summary>
        private bool _hasState = false;

        public void TakeOver(PlayerGhost pg)
        {
            _pg = pg;
            // Cleared before the null check so that an earlier snapshot is never restored onto a
            // new or missing ghost.
            _hasState = false;
            if (pg == null) return;

            try
            {
                GameObject target = pg.gameObject;
                Transform tr = target.transform;

                // Store initial parent and local coord
                _wasActive = target.activeSelf;
                _origParent = tr.parent;
                _origLocalPos = tr.localPosition;
                _origLocalRot = tr.localRotation;

                // includeInactive is true, so renderers under children that are currently disabled
                // are captured as well.
                _renderers = target.GetComponentsInChildren<Renderer>(true);
                _rendererEnabled = new bool[_renderers.Length];
                for (int i = 0; i < _renderers.Length; i++)
                    _rendererEnabled[i] = _renderers[i] != null && _renderers[i].enabled;

                // Capture the active state of every child object (root excluded).
                Transform[] transforms = target.GetComponentsInChildren<Transform>(true);
                var childObjs = new List<GameObject>();
                var childActive = new List<bool>();
                for (int i = 0; i < transforms.Length; i++)
                {
                    // The root is skipped here because its own active flag lives in _wasActive and
                    // is put back separately, after the children.
                    if (transforms[i].gameObject == target) continue;
                    childObjs.Add(transforms[i].gameObject);
                    childActive.Add(transforms[i].gameObject.activeSelf);
                }
                _childObjs = childObjs.ToArray();
                _childActive = childActive.ToArray();

                _rb = target.GetComponent<Rigidbody>();
                if (_rb != null)
                {
                    _hadRb = true;
                    _wasKinematic = _rb.isKinematic;
                    // Kinematic so physics stops moving the object during the takeover; the
                    // velocity reset clears any motion left over from before.
                    _rb.isKinematic = true;
                    ZeroRigidbodyVelocity(_rb);
                }

                _hasState = true;
            }
            catch { }
        }

        // Zero linear velocity through whichever property this Unity version
        // exposes (linearVelocity or velocity), resolved once and cached;
        // angular velocity is set directly.
        private static readonly string[] LinearVelocityNames = new string[] { "linearVelocity", "velocity" };
        private static PropertyInfo _linearVelProp = null;
        private static bool _linearVelResolved = false;

        private static void ZeroRigidbodyVelocity(Rigidbody rb)
        {
            if (rb == null) return;
            try
            {
                if (!_linearVelResolved)
                {
                    // The flag is set before the search, so a failed lookup is never retried;
                    // linear velocity then stays untouched while angular velocity is still zeroed.
                    _linearVelResolved = true;
                    for (int i = 0; i < LinearVelocityNames.Length; i++)
                    {
                        var pi = typeof(Rigidbody).GetProperty(
                            LinearVelocityNames[i], BindingFlags.Public | BindingFlags.Instance);
                        // The names are tried in array order and the first writable Vector3
                        // property wins.
                        if (pi != null && pi.CanWrite && pi.PropertyType == typeof(Vector3))
                        {
                            _linearVelProp = pi;
                            break;
                        }
                    }
                }
                if (_linearVelProp != null)
                    _linearVelProp.SetValue(rb, Vector3.zero, null);
                rb.angularVelocity = Vector3.zero;
            }
            catch { }
        }

        public void Restore()
        {
            // Always invalidate, also when the ghost object is already gone.
            if (!_hasState || _pg == null)
            {
                _hasState = false;
                _pg = null;
                return;
            }
            try
            {
                GameObject target = _pg.gameObject;
                Transform tr = target.transform;

                // The kinematic flag is put back before the object is reparented and moved.
                if (_hadRb && _rb != null) _rb.isKinematic = _wasKinematic;

                // worldPositionStays is false, so the stored local position and rotation are taken
                // against the original parent; a null parent puts the object back at the scene
                // root.
                tr.SetParent(_origParent, false);
                tr.localPosition = _origLocalPos;
                tr.localRotation = _origLocalRot;

                for (int i = 0; i < _renderers.Length; i++)
                {
                    // Renderers destroyed since capture compare equal to null and are skipped, so
                    // the loop keeps index alignment without throwing.
                    if (_renderers[i] != null) _renderers[i].enabled = _rendererEnabled[i];
                }

                // Children in reverse order, deepest first.
                for (int i = _childObjs.Length - 1; i >= 0; i--)
                {
                    if (_childObjs[i] != null) _childObjs[i].SetActive(_childActive[i]);
                }

                // The root's active state is applied last, after its renderers and children are
                // back in place.
                if (target.activeSelf != _wasActive) target.SetActive(_wasActive);
            }
            catch { }
            finally
            {
                // Runs even when restoration throws partway, so a second Restore call finds no
                // state and does nothing.
                _hasState = false;
                _pg = null;
            }
        }
    }
}

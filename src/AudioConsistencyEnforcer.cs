/*
 * Keeps a firearm's handling sounds fixed while letting the game swap its audio set. Awake clones
 * the weapon's starting set into BaseHandlingAudioProfile. LateUpdate watches AudioClipSet, and
 * whenever it points at a different set, builds a fresh clone of that baseline, copies in the new
 * set's shot and magazine sounds, tail and loudness settings, and assigns the clone back.
 * m_lastAudioClipSet holds the clone last assigned, so each swap is handled once.
 */
using FistVR;
using UnityEngine;

    /// <summary>
    /// Execution order 100 runs this after default-order scripts, so a set swapped earlier in the
    /// frame is caught in the same frame's LateUpdate.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public class AudioConsistencyEnforcer : MonoBehaviour{
        
        [Header("Audio Profiles")]
        [Tooltip("A complete clone of the weapon's factory audio set, used as the bulletproof fallback.")]
        public FVRFirearmAudioSet BaseHandlingAudioProfile;
        
        private FVRFireArm m_firearm;
        /// <summary>
        /// The set last seen or assigned, compared by reference and not by content.
        /// </summary>
        private FVRFirearmAudioSet m_lastAudioClipSet;
        /// <summary>
        /// The clone last assigned to the weapon, and whether Awake cloned the baseline; both are
        /// destroyed when no longer used.
        /// </summary>
        private FVRFirearmAudioSet m_enforcedClone;
        private bool m_ownsBaseProfile;
        [Tooltip("Enables verbose console logging for debugging.")]
        public bool EnableDebugLogging = false;

        public void Awake()
        {
            m_firearm = GetComponent<FVRFireArm>();
            if (m_firearm != null && m_firearm.AudioClipSet != null)
            {
                m_lastAudioClipSet = m_firearm.AudioClipSet;
                
                // Clone the factory set into the baseline vault so its handling sounds can be reused later
                BaseHandlingAudioProfile = Instantiate(m_lastAudioClipSet);
                m_ownsBaseProfile = true;
                // The clone replaces whatever was assigned in the inspector, and the suffix sets
                // it apart from the weapon's own set.
                BaseHandlingAudioProfile.name = gameObject.name + "_BaseAudioVault";
                
                if (EnableDebugLogging)
                {
                    Debug.Log("[AudioConsistencyEnforcer] Factory audio set successfully cloned into baseline vault.");
                }
            }
            else
            {
                // On this path m_firearm may be null or the set missing, and LateUpdate then
                // returns early unless a baseline was assigned in the inspector.
                Debug.LogError("[AudioConsistencyEnforcer] Fatal: No FVRFireArm or AudioClipSet found on the object!");
            }
        }

        public void LateUpdate()
        {
            if (m_firearm == null) return;

            FVRFirearmAudioSet currentAudio = m_firearm.AudioClipSet;
            if (currentAudio == null || BaseHandlingAudioProfile == null) return;

            // If the game swaps the audio set (e.g., attaching a suppressor), build a new clone and enforce ownership
            if (currentAudio != m_lastAudioClipSet)
            {
                // Clone the newly applied variant set
                FVRFirearmAudioSet enforcedSet = CreateEnforcedClone(currentAudio);
                
                // Assign the enforced clone back to the weapon; the clone it replaces is no longer used
                m_firearm.AudioClipSet = enforcedSet;
                if (m_enforcedClone != null) Destroy(m_enforcedClone);
                m_enforcedClone = enforcedSet;
                // Storing the enforced clone rather than currentAudio makes the next frame's
                // comparison equal, so nothing is cloned again until the game assigns another set.
                m_lastAudioClipSet = enforcedSet; 
                
                if (EnableDebugLogging)
                {
                    Debug.Log("[AudioConsistencyEnforcer] Detected new audio set. Cloned and enforced mechanical handling sounds on: " + currentAudio.name);
                }
            }
        }

        public void OnDestroy()
        {
            if (m_enforcedClone != null) Destroy(m_enforcedClone);
            if (m_ownsBaseProfile) Destroy(BaseHandlingAudioProfile);
        }

        private FVRFirearmAudioSet CreateEnforcedClone(FVRFirearmAudioSet source)
        {
            // Start with a clone of the baseline set so all mechanical handling sounds are kept
            FVRFirearmAudioSet enforcedClone = Instantiate(BaseHandlingAudioProfile);
            // Every sound not copied below, such as bolt and handle sounds, comes from the
            // baseline.
            enforcedClone.name = source.name + "_Enforced";

            // Preserve the shooting audio sets from the new source (e.g. the suppressed shot)
            if (source.Shots_Main != null)
            {
                // A null field in the source leaves the baseline's sound in place instead of
                // clearing it.
                enforcedClone.Shots_Main = source.Shots_Main;
            }
            if (source.Shots_Suppressed != null)
            {
                enforcedClone.Shots_Suppressed = source.Shots_Suppressed;
            }
            if (source.Shots_LowPressure != null)
            {
                enforcedClone.Shots_LowPressure = source.Shots_LowPressure;
            }

            // Preserve the magazine sounds of the new source
            if (source.MagazineIn != null)
            {
                enforcedClone.MagazineIn = source.MagazineIn;
            }
            if (source.MagazineOut != null)
            {
                enforcedClone.MagazineOut = source.MagazineOut;
            }
            if (source.MagazineInsertRound != null)
            {
                enforcedClone.MagazineInsertRound = source.MagazineInsertRound;
            }
            if (source.MagazineEjectRound != null)
            {
                enforcedClone.MagazineEjectRound = source.MagazineEjectRound;
            }

            // Copy loudness settings and shot pitches so acoustic signatures remain dialed in properly
            enforcedClone.UsesTail_Main = source.UsesTail_Main;
            // These settings are copied as they are, without the null fallback used for the sound
            // fields above.
            enforcedClone.UsesTail_Suppressed = source.UsesTail_Suppressed;
            enforcedClone.UsesLowPressureSet = source.UsesLowPressureSet;

            enforcedClone.TailPitchMod_Main = source.TailPitchMod_Main;
            enforcedClone.TailPitchMod_Suppressed = source.TailPitchMod_Suppressed;
            enforcedClone.TailPitchMod_LowPressure = source.TailPitchMod_LowPressure;

            enforcedClone.Loudness_Primary = source.Loudness_Primary;
            enforcedClone.Loudness_OperationMult = source.Loudness_OperationMult;

            return enforcedClone;
        }
    }

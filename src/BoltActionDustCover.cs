/*
 * Rotates a dust cover between ClosedRot and OpenRot about its local Z axis, following a
 * bolt-action handle. The cover is forced open whenever the handle is up, and a simple interaction
 * toggles it while the handle is down. Open and Close set the target angle and swing speed and
 * play a sound. FVRUpdate then moves the angle toward the target each frame.
 */
using FistVR;
using UnityEngine;

    public class BoltActionDustCover : FVRInteractiveObject{
        
        //assign the bolt action rifle in the inspector
        public FVRFireArm BoltActionRifle;
        //assign the bolt action handle in the inspector
        public BoltActionRifle_Handle BoltActionRifle_Handle;
        //dustcover
        public Transform DustCoverGeo;
        
        //set by the script, don't need to touch this
        private bool m_isOpen;
        // rotations for opening/closing
        public float OpenRot;
        public float ClosedRot;
        
        /// <summary>
        /// Current and target Z angles in degrees; starting both at ClosedRot makes the cover begin
        /// shut with no swing.
        /// </summary>
        private float m_curRot;
        private float m_tarRot;
        
        //audio events for the opening and closing sounds
        public AudioEvent AudEvent_CoverOpen;
        public AudioEvent AudEvent_CoverClose;

        public float RotSpeed = 360f;

        public override void Awake()
        {
            base.Awake();
            m_curRot = ClosedRot; 
            m_tarRot = ClosedRot;
        }

        public override void SimpleInteraction(FVRViveHand hand)
        {
            base.SimpleInteraction(hand);

            // With the handle down the interaction toggles; with it up it can only close, and
            // FVRUpdate reopens it on the next update while the handle stays up.
            if (BoltActionRifle_Handle != null && BoltActionRifle_Handle.HandleRot == BoltActionRifle_Handle.BoltActionHandleRot.Down)
            {
                if (m_isOpen) Close(); else Open();
            }
            else if (BoltActionRifle_Handle != null && BoltActionRifle_Handle.HandleRot == BoltActionRifle_Handle.BoltActionHandleRot.Up)
            {
                if (m_isOpen) Close();
            }
        }

        private void ToggleDustCoverState()
        {
            if (m_isOpen) Close(); else Open();
        }

        public override void FVRUpdate()
        {
            base.FVRUpdate();

            if (!m_isOpen && BoltActionRifle_Handle != null && BoltActionRifle_Handle.HandleRot == BoltActionRifle_Handle.BoltActionHandleRot.Up) Open();

            // The 0.01-degree deadband stops writing the transform once the cover has arrived.
            if (Mathf.Abs(m_tarRot - m_curRot) > 0.01f)
            {
                m_curRot = Mathf.MoveTowards(m_curRot, m_tarRot, Time.deltaTime * RotSpeed);
                // Only Z is set, so any X or Y rotation on the geometry becomes zero; from 0 to 90
                // at 1900 degrees per second takes about 0.047 s.
                if (DustCoverGeo != null) DustCoverGeo.localEulerAngles = new Vector3(0f, 0f, m_curRot);
            }
        }

        private void Open()
        {
            // The guard keeps repeated calls from replaying the sound.
            if (!m_isOpen)
            {
                m_isOpen = true;
                m_tarRot = OpenRot;
                // Opening swings at 1900 degrees per second and closing at 800, replacing whatever
                // RotSpeed held before.
                RotSpeed = 1900f;
                //if the open sound is assigned, play it
                if (AudEvent_CoverOpen != null && BoltActionRifle != null) BoltActionRifle.PlayAudioAsHandling(AudEvent_CoverOpen, transform.position);
            }
        }

        private void Close()
        {
            if (m_isOpen)
            {
                m_isOpen = false;
                m_tarRot = ClosedRot;
                RotSpeed = 800f;
                //if the close sound is assigned, play it
                if (AudEvent_CoverClose != null && BoltActionRifle != null) BoltActionRifle.PlayAudioAsHandling(AudEvent_CoverClose, transform.position);
            }
        }
    }

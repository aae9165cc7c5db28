using UnityEngine;
using FistVR;

public class BoltActionDustCover : FVRInteractiveObject
{
	public FVRFireArm BoltActionRifle;
	public BoltActionRifle_Handle BoltActionRifle_Handle;
	public Transform DustCoverGeo;
	private bool m_isOpen;
	public float OpenRot;
	public float ClosedRot;
	private float m_curRot;
	private float m_tarRot;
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
		if (BoltActionRifle_Handle != null && BoltActionRifle_Handle.HandleRot == BoltActionRifle_Handle.BoltActionHandleRot.Down)
		{
			if (m_isOpen)
				Close();
			else
				Open();
		} 
		else if (BoltActionRifle_Handle != null && BoltActionRifle_Handle.HandleRot == BoltActionRifle_Handle.BoltActionHandleRot.Up)
		{
			if (m_isOpen)
				Close();
		}
	}

	private void ToggleDustCoverState()
	{
		if (m_isOpen)
			Close();
		else
			Open();
	}

	public override void FVRUpdate()
	{
		base.FVRUpdate();

		// If closed and the bolt handle is raised
		if (!m_isOpen && BoltActionRifle_Handle != null && BoltActionRifle_Handle.HandleRot == BoltActionRifle_Handle.BoltActionHandleRot.Up)
			Open();

		if (Mathf.Abs(m_tarRot - m_curRot) > 0.01f)
		{
			m_curRot = Mathf.MoveTowards(m_curRot, m_tarRot, Time.deltaTime * RotSpeed);
			if (DustCoverGeo != null)
				DustCoverGeo.localEulerAngles = new Vector3(0f, 0f, m_curRot);
		}
	}

	private void Open()
	{
		if (!m_isOpen)
		{
			m_isOpen = true;
			m_tarRot = OpenRot;
			RotSpeed = 1900f;
			if (AudEvent_CoverOpen != null && BoltActionRifle != null)
				BoltActionRifle.PlayAudioAsHandling(AudEvent_CoverOpen, base.transform.position);
		}
	}

	private void Close()
	{
		if (m_isOpen)
		{
			m_isOpen = false;
			m_tarRot = ClosedRot;
			RotSpeed = 800f;
			if (AudEvent_CoverClose != null && BoltActionRifle != null)
				BoltActionRifle.PlayAudioAsHandling(AudEvent_CoverClose, base.transform.position);
		}
	}
}

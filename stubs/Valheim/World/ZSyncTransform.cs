// Stand-in for Valheim's ZSyncTransform: the owner writes its object's position and rotation into the ZDO each frame (peers take them from received ZDOs).
using UnityEngine;

public partial class ZSyncTransform
{
    ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();

    void LateUpdate()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        if (m_syncPosition) zdo.SetPosition(transform.position);
        if (m_syncRotation) zdo.SetRotation(transform.rotation);
    }
}

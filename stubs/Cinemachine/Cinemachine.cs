// Stand-in for the camera rig library (Cinemachine): the enabled virtual camera places the main
// camera at its framing distance behind its follow target, looking along the rig.
using UnityEngine;

namespace Cinemachine
{
    public static class CinemachineCore
    {
        public enum Stage { Body, Aim, Noise, Finalize }
    }

    public class CinemachineComponentBase : MonoBehaviour { }

    public class CinemachineFramingTransposer : CinemachineComponentBase
    {
        public float m_CameraDistance = 10;
    }

    public class CinemachineVirtualCamera : MonoBehaviour
    {
        public Transform Follow;

        public CinemachineComponentBase GetCinemachineComponent(CinemachineCore.Stage stage) =>
            stage == CinemachineCore.Stage.Body ? GetComponentInChildren<CinemachineFramingTransposer>() : null;

        private void LateUpdate()
        {
            Camera main = Camera.main;
            if (main == null) return;
            var body = GetCinemachineComponent(CinemachineCore.Stage.Body) as CinemachineFramingTransposer;
            Vector3 target = Follow ? Follow.position : transform.position;
            main.transform.rotation = transform.rotation;
            main.transform.position = target - transform.forward * (body ? body.m_CameraDistance : 0);
        }
    }
}

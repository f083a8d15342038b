// Stand-in for MagicaCloth2 (the cloth physics asset), not MagicaCloth2 itself: only the wind zone that
// src/ drives. No cloth is simulated; the zone keeps the values it is given.
using UnityEngine;

namespace MagicaCloth2
{
    public class MagicaWindZone : MonoBehaviour
    {
        public enum Mode { GlobalDirection, SphereRadial, BoxDirection, SphereDirection }
        public Mode mode;
        public Vector3 size;
        public bool isAddition;
        public float main, turbulence;
        public Vector3 direction;
        public void SetWindDirection(Vector3 dir, bool local) => direction = dir;
    }
}

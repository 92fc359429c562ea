/*
 * Runs on each rotor that BlockWindTurbine finds, reading the wind at its block about once a
 * second and easing its turning speed toward the maximum scaled by the wind factor.
 */
using UnityEngine;

namespace ZenvoMex
{
    // Spins a turbine's rotor about its local z axis at a speed set by the wind, easing towards it.
    public class RotorSpin : MonoBehaviour
    {
        public Vector3i BlockPos;
        public float MaxSpeed = 320.0f;

        private float speed;
        private float target;
        private float nextCheck;

        private void OnEnable()
        {
            // Zeroing nextCheck makes the first Update read the wind at once.
            nextCheck = 0.0f;
            // Start at a random angle in the turn.
            transform.localRotation = Quaternion.Euler(0.0f, 0.0f, Random.Range(0.0f, 120.0f));
        }

        private void Update()
        {
            if (Time.time >= nextCheck)
            {
                // A second and a bit, with something extra so the whole farm does not look at the wind
                // on the same frame.
                nextCheck = Time.time + 1.0f + Random.value;
                target = Target();
            }

            // Speed changes by at most 45 degrees a second every second, so reaching 320 from rest
            // takes about seven seconds.
            speed = Mathf.MoveTowards(speed, target, Time.deltaTime * 45.0f);
            if (speed > 0.01f)
            {
                transform.Rotate(0.0f, 0.0f, -speed * Time.deltaTime, Space.Self);
            }
        }

        private float Target()
        {
            World world = GameManager.Instance?.World;
            if (world == null)
            {
                return 0.0f;
            }

            BlockValue value = world.GetBlock(BlockPos);
            if (!(value.Block is BlockWindTurbine) || (value.meta & 2) == 0)
            {
                return 0.0f;
            }

            float wind = Wind.At(BlockPos);
            // Example: wind 8 gives factor 0.625, so 200 degrees a second at the default maximum.
            return wind < 0.0f ? 0.0f : Wind.Factor(wind) * MaxSpeed;
        }
    }
}

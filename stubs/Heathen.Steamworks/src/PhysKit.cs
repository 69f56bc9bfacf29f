// Stand-in for Heathen's PhysKit arc prediction (the product is not available here; kept beside the Steamworks part, which the game and MONOLITH reference). No colliders exist here, so arcs are never cut short.
using System.Collections.Generic;
using HeathenEngineering.PhysKit.API;
using UnityEngine;

namespace HeathenEngineering.PhysKit
{
    public struct Step
    {
        public Vector3 position;
        public Vector3 velocity;
        public float time;
    }

    public class BallisticPath
    {
        public Step[] steps;
    }

    /// <summary>Predicts the flight of a thrown sphere from this transform, forward at speed.</summary>
    public class TrickShot : MonoBehaviour
    {
        public float speed = 15f;
        public float radius = 0.1f;
        public float resolution = 0.02f;
        public float maxLength = 3f;
        public Vector3 constantAcceleration = new Vector3(0f, -9.81f, 0f);
        public List<BallisticPath> prediction = new List<BallisticPath>();

        public void Predict()
        {
            List<(Vector3, Vector3, float)> points = null;
            Ballistics.SphereCast(transform.position, transform.forward * speed, constantAcceleration, radius, resolution, maxLength, ref points);
            Step[] steps = new Step[points.Count];
            for (int i = 0; i < steps.Length; i++) steps[i] = new Step { position = points[i].Item1, velocity = points[i].Item2, time = points[i].Item3 };
            prediction.Clear();
            prediction.Add(new BallisticPath { steps = steps });
        }
    }
}

namespace HeathenEngineering.PhysKit.API
{
    public static class Ballistics
    {
        /// <summary>The points (position, velocity, time) of a sphere's flight every resolution seconds up to maxTime, in a new list.</summary>
        public static void SphereCast(Vector3 start, Vector3 velocity, Vector3 constantAcceleration, float radius, float resolution, float maxTime, ref List<(Vector3, Vector3, float)> path)
        {
            path = new List<(Vector3, Vector3, float)>();
            float dt = Mathf.Max(0.001f, resolution);
            for (float t = 0f; t <= maxTime; t += dt)
            {
                path.Add((start, velocity, t));
                start += velocity * dt + constantAcceleration * (0.5f * dt * dt);
                velocity += constantAcceleration * dt;
            }
        }
    }
}

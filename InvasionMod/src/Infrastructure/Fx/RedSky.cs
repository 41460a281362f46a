using UnityEngine;
using UnityEngine.Rendering;

namespace InvasionMod.Infrastructure.Fx
{
    // A sphere around the camera, drawn just after the clouds, that tints the sky red. Stronger
    // overhead than at and below the horizon.
    internal sealed class RedSky
    {
        private const string ShaderName = "Sprites/Default";
        private const float MaxRadius = 3000f;
        private const float MeshRadius = 1f;
        private const int Rings = 12;
        private const int Slices = 24;

        // The sphere is built once at unit size in white vertex colours; the material colour gives
        // the red and, in its alpha, the strength.
        private const int ExtraRenderQueue = 1;
        private static readonly Color Red = new Color(0.62f, 0.05f, 0.03f, 1f);
        // Vertex alpha: strongest at the zenith, weaker at the horizon and below it.
        private const float TopAlpha = 0.8f;
        private const float HorizonAlpha = 0.55f;
        // Darker at night, walked toward at this much per second.
        private const float NightBrightness = 0.35f;
        private const float BrightnessPerSecond = 0.1f;

        private GameObject _dome;
        private Material _material;
        private float _brightness = 1f;

        public void Tick(float intensity, bool hidden)
        {
            var camera = Utils.GetMainCamera();
            // No intensity or no camera frees the mesh and the material, unlike hiding.
            if (intensity <= 0f || camera == null)
            {
                Destroy();
                return;
            }
            // With no shader found nothing is drawn, and Build is tried again on the next tick.
            if (_dome == null && !Build()) { return; }
            // Kept also while hidden and simply switched off, so it is not rebuilt the moment it is
            // wanted again.
            _dome.SetActive(!hidden);
            _dome.transform.position = camera.transform.position;
            // Kept inside 90% of the far clip plane so it is not clipped, and capped at 3000. A
            // far plane of 1000 gives 900; one of 4000 gives 3000.
            _dome.transform.localScale = Vector3.one * Mathf.Min(camera.farClipPlane * 0.9f, MaxRadius);
            var env = EnvMan.instance;
            if (env != null && env.m_clouds != null)
            {
                // Read every tick so the dome stays one step after the clouds even if their queue
                // changes.
                _material.renderQueue = env.m_clouds.material.renderQueue + ExtraRenderQueue;
            }
            // Going from day (1.0) to night (0.35) at 0.1 per second takes 6.5 seconds.
            _brightness = Mathf.MoveTowards(_brightness, EnvMan.IsNight() ? NightBrightness : 1f, BrightnessPerSecond * Time.deltaTime);
            var color = Red * _brightness;
            // Brightness darkens only the colour. Coverage comes from intensity times the vertex
            // alpha.
            color.a = intensity;
            _material.color = color;
        }

        private bool Build()
        {
            var shader = Shader.Find(ShaderName);
            if (shader == null) { return false; }
            _material = new Material(shader);
            _dome = new GameObject("invasionmod_cielo", typeof(MeshFilter), typeof(MeshRenderer));
            _dome.GetComponent<MeshFilter>().sharedMesh = BuildSphere();
            var renderer = _dome.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = _material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return true;
        }

        // A unit sphere, zenith to nadir, with the strongest alpha overhead.
        private static Mesh BuildSphere()
        {
            // Each ring repeats its first vertex at azimuth 2π to close the seam. That gives 13 ×
            // 25 = 325 vertices and 1728 indices.
            var vertices = new Vector3[(Rings + 1) * (Slices + 1)];
            var colors = new Color[vertices.Length];
            var triangles = new int[Rings * Slices * 6];
            int cursor = 0;
            for (int ring = 0; ring <= Rings; ring++)
            {
                float polar = Mathf.PI * ring / Rings;
                float up = Mathf.Cos(polar);
                float across = Mathf.Sin(polar);
                // The zenith gets 0.8 and the horizon 0.55. At 45 degrees the alpha is about 0.76,
                // and everything below the horizon stays at 0.55.
                float alpha = Mathf.Lerp(HorizonAlpha, TopAlpha, Mathf.Sqrt(Mathf.Max(0f, up)));
                for (int slice = 0; slice <= Slices; slice++)
                {
                    float azimuth = 2f * Mathf.PI * slice / Slices;
                    int index = ring * (Slices + 1) + slice;
                    vertices[index] = new Vector3(Mathf.Cos(azimuth) * across, up, Mathf.Sin(azimuth) * across) * MeshRadius;
                    colors[index] = new Color(1f, 1f, 1f, alpha);
                    if (ring < Rings && slice < Slices)
                    {
                        triangles[cursor++] = index;
                        triangles[cursor++] = index + 1;
                        triangles[cursor++] = index + Slices + 1;
                        triangles[cursor++] = index + 1;
                        triangles[cursor++] = index + Slices + 2;
                        triangles[cursor++] = index + Slices + 1;
                    }
                }
            }
            var mesh = new Mesh { name = "invasionmod_cielo", vertices = vertices, colors = colors, triangles = triangles };
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * MeshRadius * 2f);
            return mesh;
        }

        private void Destroy()
        {
            // The mesh is built along with each dome, so it is destroyed along with it.
            if (_dome != null) { Object.Destroy(_dome.GetComponent<MeshFilter>().sharedMesh); Object.Destroy(_dome); }
            if (_material != null) { Object.Destroy(_material); }
            _dome = null;
            _material = null;
        }
    }
}

/*
 * Builds a stylised creature and a ring out of procedural meshes, materials and textures at
 * runtime, using Unity's scene objects. Both public entry points first call EnsureMaterials, which
 * creates the static material set once and bakes three textures into it. They then build a
 * hierarchy of empty joints and mesh children under a new root and parent that root to the
 * caller's transform. The head rests on tabulated profiles that Profile interpolates and FaceDepth
 * sculpts. Eyes, lids, lips, the face texture and the UV remapping all reuse those same functions,
 * so the separate meshes meet the head surface and its texture where they join.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace CursedRingPrototype
{
    internal static class RingVisualFactory
    {
        /// <summary>
        /// Twelve sample heights, from the bottom of the head up, for the three profile tables
        /// below; each of those tables must have exactly these twelve entries, one per height,
        /// because Profile indexes all of them with the same index.
        /// </summary>
        private static readonly float[] headY = { -0.165f, -0.145f, -0.12f, -0.09f, -0.06f, -0.025f, 0.02f, 0.06f, 0.1f, 0.14f, 0.175f, 0.2f };
        /// <summary>
        /// Half-width at each headY sample. It is zero at both ends, which closes the head at its
        /// lowest and highest points.
        /// </summary>
        private static readonly float[] headWidth = { 0f, 0.055f, 0.086f, 0.106f, 0.123f, 0.14f, 0.148f, 0.148f, 0.139f, 0.116f, 0.078f, 0f };
        private static readonly float[] headDepth = { 0f, 0.043f, 0.072f, 0.085f, 0.098f, 0.111f, 0.124f, 0.132f, 0.13f, 0.113f, 0.072f, 0f };
        /// <summary>
        /// Forward offset of the head's cross-section centre at each headY. Profile leaves this
        /// table out of the rounded end caps, so it is interpolated plainly along its full length.
        /// </summary>
        private static readonly float[] headCenter = { 0.038f, 0.028f, 0.017f, 0.008f, 0f, -0.004f, -0.007f, -0.012f, -0.018f, -0.024f, -0.027f, -0.027f };
        /// <summary>
        /// Materials shared by every object either factory method builds. They are created once by
        /// EnsureMaterials and assigned through sharedMaterial, so changing one changes every
        /// creature and ring that uses it.
        /// </summary>
        private static Material skin, skinDark, skinLight, faceSkin, nail, eyeWhite, iris, pupil, cloth, mouth, teeth, gold, rune, hair;

        /// <summary>
        /// Tries HDRP/Lit, then Standard, then Unlit/Color, and sets only the properties the chosen
        /// shader has. HDRP reads _BaseColor and _Smoothness, while Standard reads _Color and
        /// _Glossiness, so both spellings are written.
        /// </summary>
        private static Material Material(string name, Color color, float metallic = 0f, float smoothness = 0.35f)
        {
            Material m = new Material(Shader.Find("HDRP/Lit") ?? Shader.Find("Standard") ?? Shader.Find("Unlit/Color")) { name = name };
            if (m.HasProperty("_Color")) m.SetColor("_Color", color);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", color);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smoothness);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
            return m;
        }

        /// <summary>
        /// Creates the materials on first use only; later calls return at once. The guard tests
        /// skin alone, so skin must stay the first material assigned here.
        /// </summary>
        private static void EnsureMaterials()
        {
            if (skin != null) return;
            skin = Material("Creature_Skin", new Color(0.600f, 0.550f, 0.490f), 0f, 0.17f);
            skinDark = Material("Creature_SkinDark", new Color(0.420f, 0.380f, 0.340f), 0f, 0.15f);
            skinLight = Material("Creature_SkinLight", new Color(0.630f, 0.580f, 0.520f), 0f, 0.18f);
            nail = Material("Creature_Nails", new Color(0.250f, 0.230f, 0.180f), 0f, 0.18f);
            eyeWhite = Material("Creature_EyeWhite", new Color(0.580f, 0.565f, 0.520f), 0f, 0.60f);
            iris = Material("Creature_Iris", new Color(0.780f, 0.780f, 0.780f), 0f, 0.63f);
            pupil = Material("Creature_Pupil", new Color(0.012f, 0.015f, 0.014f), 0f, 0.68f);
            cloth = Material("Creature_Loincloth", new Color(0.170f, 0.150f, 0.110f), 0f, 0.06f);
            mouth = Material("Creature_Mouth", new Color(0.090f, 0.058f, 0.045f), 0f, 0.12f);
            hair = Material("Creature_Hair", new Color(0.120f, 0.115f, 0.090f), 0f, 0.10f);
            // One mottled texture is shared by the three body-skin variants, so they differ only
            // by material tint and smoothness.
            Texture2D skinTexture = SkinTexture();
            foreach (Material m in new[] { skin, skinDark, skinLight })
            {
                if (m.HasProperty("_BaseColorMap")) m.SetTexture("_BaseColorMap", skinTexture);
                if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", skinTexture);
            }
            // The face material is separate because its texture is laid out in head coordinates
            // rather than tiled. It needs the profile tables, which are static and ready at this
            // point.
            faceSkin = Material("Creature_FaceSkin", new Color(0.77f, 0.80f, 0.84f), 0f, 0.19f);
            Texture(faceSkin, FaceTexture());
            Texture(iris, IrisTexture());
            teeth = Material("Creature_WornTeeth", new Color(0.430f, 0.405f, 0.340f), 0f, 0.16f);
            gold = Material("Ring_Gold", new Color(0.950f, 0.640f, 0.150f), 1f, 0.88f);
            rune = Material("Ring_Engraving", new Color(0.340f, 0.120f, 0.012f), 0.55f, 0.45f);
        }

        /// <summary>
        /// Fills a 128×128 grey pattern around 0.82 with overlapping sine waves. Three frequencies
        /// add broad, medium and fine variation, worth up to ±0.085, ±0.045 and ±0.025. The
        /// material colour tints it.
        /// </summary>
        private static Texture2D SkinTexture()
        {
            Texture2D texture = new Texture2D(128, 128, TextureFormat.RGBA32, true) { name = "Gollum_MottledSkin", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
            Color[] p = new Color[128 * 128];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    float a = Mathf.Sin(x * 0.079f + Mathf.Sin(y * 0.061f) * 2f) * Mathf.Sin(y * 0.097f - x * 0.017f);
                    float b = Mathf.Sin(x * 0.27f + y * 0.19f) * Mathf.Cos(x * 0.113f - y * 0.31f);
                    float c = Mathf.Sin(x * 2.71f + y * 1.91f) * Mathf.Sin(y * 2.31f - x * 0.87f);
                    float mood = 0.82f + a * 0.085f + b * 0.045f + c * 0.025f;
                    // Raising the positive part of a wavy cosine to the 24th power keeps only
                    // narrow ridges. This makes thin darker streaks at most 0.045 deep. Each
                    // channel subtracts a different share of the streak, so the streaks shift the
                    // hue slightly.
                    float vein = Mathf.Pow(Mathf.Max(0f, Mathf.Cos(x * 0.31f + Mathf.Sin(y * 0.13f) * 2.7f)), 24f) * 0.045f;
                    p[y * 128 + x] = new Color(mood + b * 0.018f - vein, mood - vein * 0.65f, mood - a * 0.025f);
                }
            }
            texture.SetPixels(p);
            // Rebuilds the mipmaps from the new pixels and keeps the texture readable on the CPU.
            texture.Apply(true, false);
            return texture;
        }

        /// <summary>
        /// Gaussian bump. It gives 1 at center and about 0.37 at center ± width. Width must be
        /// non-zero, and every caller passes a constant.
        /// </summary>
        private static float Bell(float x, float center, float width) => Mathf.Exp(-(x - center) * (x - center) / (width * width));

        private static void Texture(Material material, Texture2D texture)
        {
            if (material.HasProperty("_BaseColorMap")) material.SetTexture("_BaseColorMap", texture);
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
        }

        /// <summary>
        /// Looks up a value from one of the head tables at height y. Below the first sample it
        /// returns the first entry, and above the last it returns the last. For y = 0 the loop
        /// stops at i = 6, between -0.025 and 0.02, so t = 0.025/0.045 ≈ 0.56 blends values[5] and
        /// values[6].
        /// </summary>
        private static float Profile(float y, float[] values)
        {
            if (y <= headY[0]) return values[0];
            for (int i = 1; i < headY.Length; i++)
            {
                if (y <= headY[i])
                {
                    // For the width and depth tables, the bottom segment is an elliptical cap
                    // instead of a spline, so the outline rounds off to zero. At y = -0.165 the
                    // term is sqrt(1 - 1) = 0. At y = -0.145 it is sqrt(1 - (0.025/0.045)²) ≈
                    // 0.8315, and dividing by 0.8314794 returns exactly values[1], so the cap
                    // meets the spline.
                    if (values != headCenter && i == 1)
                    {
                        return values[1] *
                               Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Pow((y + 0.12f) / 0.045f, 2f))) /
                               0.8314794f;
                    }
                    // Same elliptical cap at the top, centred at 0.148 with half-height 0.052. At
                    // y = 0.2 it reaches zero. At y = 0.175 the square root is ≈ 0.8546, so
                    // dividing by 0.854631 returns values[10].
                    if (values != headCenter && i == headY.Length - 1)
                    {
                        return values[i - 1] *
                               Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Pow((y - 0.148f) / 0.052f, 2f))) /
                               0.854631f;
                    }
                    float h = headY[i] - headY[i - 1];
                    float t = (y - headY[i - 1]) / h;
                    // The tangents are central differences around each end of the segment, clamped
                    // at the table ends. They are scaled by the segment height h so that Hermite
                    // can work in t from 0 to 1. Neighbouring segments share a tangent at their
                    // common sample, so the curve has no kinks.
                    int previous = Math.Max(0, i - 2), next = Math.Min(headY.Length - 1, i + 1);
                    float tangentA = (values[i] - values[previous]) / (headY[i] - headY[previous]) * h;
                    float tangentB = (values[next] - values[i - 1]) / (headY[next] - headY[i - 1]) * h;
                    return Hermite(values[i - 1], values[i], tangentA, tangentB, t);
                }
            }
            return values[values.Length - 1];
        }

        /// <summary>
        /// Cubic Hermite blend. It returns a at t = 0 and b at t = 1, and da and db are the slopes
        /// at those ends, measured per unit of t. The lid and lip builders use it as well to blend
        /// one surface into another with matching slopes.
        /// </summary>
        private static float Hermite(float a, float b, float da, float db, float t)
        {
            float t2 = t * t, t3 = t2 * t;
            return (2f * t3 - 3f * t2 + 1f) * a + (t3 - 2f * t2 + t) * da +
                   (-2f * t3 + 3f * t2) * b + (t3 - t2) * db;
        }

        /// <summary>
        /// Gives the front surface z of the head at (x, y). The base is an elliptical
        /// cross-section: the centre offset plus depth × sqrt(1 - x²/width²). Signed Gaussian bumps
        /// are then added on top. Terms that use ax are mirrored to both sides, and terms in x
        /// alone sit on or about the midline.
        /// </summary>
        private static float FaceDepth(float x, float y)
        {
            float width = Profile(y, headWidth);
            float surfaceRadius = width > 0.00001f
                ? Mathf.Sqrt(Mathf.Max(0f, 1f - x * x / (width * width))) : 0f;
            float p = Profile(y, headCenter) + Profile(y, headDepth) * surfaceRadius;
            float ax = Mathf.Abs(x);
            float brow = Bell(ax, 0.062f, 0.040f) * Bell(y, 0.016f, 0.035f);
            float result = -0.012f * brow;
            result += 0.015f * Bell(ax, 0.060f, 0.044f) * Bell(y, 0.051f - 0.12f * ax, 0.016f);
            result += 0.019f * Bell(ax, 0.104f, 0.031f) * Bell(y, -0.036f + 0.5f * (ax - 0.07f), 0.014f);
            result -= 0.032f * Bell(ax, 0.077f, 0.031f) * Bell(y, -0.077f, 0.031f);
            result -= 0.007f * Bell(ax, 0.060f, 0.039f) * Bell(y, -0.029f, 0.008f);
            // Forehead, nasal bridge, cheek, mouth and jaw volumes blend without creases.
            result += 0.026f * Bell(x, 0f, 0.017f) * Bell(y, -0.005f, 0.047f);
            result += 0.038f * Bell(x, 0f, 0.022f) * Bell(y, -0.039f, 0.014f);
            result += 0.020f * (Bell(x, -0.019f, 0.010f) + Bell(x, 0.019f, 0.010f)) * Bell(y, -0.046f, 0.011f);
            result += 0.020f * Bell(x, 0f, 0.058f) * Bell(y, -0.102f, 0.030f);
            result -= 0.006f * Bell(ax, 0.026f + 0.55f * Mathf.Abs(y + 0.042f), 0.005f) * Bell(y, -0.080f, 0.028f);
            result += 0.014f * Bell(x, 0.002f, 0.042f) * Bell(y, -0.145f, 0.018f);
            // Four thin, slightly wavy horizontal grooves, spaced 0.017 apart from y = 0.078
            // upward.
            for (int i = 0; i < 4; i++)
                result -= 0.0013f * Bell(x, 0f, 0.105f) * Bell(y,
                    0.078f + i * 0.017f + 0.003f * Mathf.Sin(x * 34f + i), 0.0022f);
            // Two thin slanted creases near ax = 0.112, mirrored to both sides.
            result -= 0.002f * Bell(ax, 0.112f, 0.022f) *
                      (Bell(y, 0.024f - (ax - 0.09f) * 0.30f, 0.0025f) + Bell(y, 0.007f - (ax - 0.09f) * 0.45f, 0.0025f));
            // All the bumps fade out where surfaceRadius drops below 1/3 and vanish at the
            // silhouette. There z equals the centre offset, which is the same value the back-half
            // formula in Creature gives at sin(angle) = 0, so the front and back halves meet
            // without a step.
            return p + result * Mathf.Min(1f, surfaceRadius * 3f);
        }

        /// <summary>
        /// Bakes a 512×512 texture in the same layout as the head mesh: u is the angle around the
        /// head, and v maps y linearly from -0.165 to 0.2. Pixels on the front (sin θ &gt; 0)
        /// sample FaceAtlas at a horizontal coordinate taken from the true x. Behind the face, the
        /// texture fades to a single rippled neutral sample.
        /// </summary>
        private static Texture2D FaceTexture()
        {
            Texture2D texture = new Texture2D(512, 512, TextureFormat.RGBA32, true) { name = "Gollum_AnatomicalFace", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
            Color[] pixels = new Color[512 * 512];
            for (int row = 0; row < 512; row++)
            {
                for (int col = 0; col < 512; col++)
                {
                    float u = col / 511f, v = row / 511f;
                    float theta = u * Mathf.PI * 2f, y = -0.165f + v * 0.365f;
                    float x = Mathf.Cos(theta) * Profile(y, headWidth);
                    float side = Mathf.Max(0f, Mathf.Sin(theta));
                    // x reaches ±0.148, so the atlas coordinate runs from about 0.04 to 0.96
                    // across the widest part of the face.
                    Color detail = FaceAtlas.Sample(0.5f + x / 0.32f, v);
                    Color neutral = FaceAtlas.Sample(0.5f, 0.88f);
                    float tone = 0.97f + 0.035f * Mathf.Sin(col * 0.117f + row * 0.071f) *
                                 Mathf.Cos(row * 0.097f - col * 0.042f);
                    // The detail is fully on once sin θ passes 0.25 and fully off on the back
                    // half, which gives a soft band near the sides.
                    float mix = Mathf.Clamp01(side * 4f);
                    pixels[row * 512 + col] = new Color(
                        Mathf.Lerp(neutral.r * tone, detail.r, mix),
                        Mathf.Lerp(neutral.g * tone, detail.g, mix),
                        Mathf.Lerp(neutral.b * tone, detail.b, mix));
                }
            }
            texture.SetPixels(pixels);
            texture.Apply(true, false);
            return texture;
        }

        /// <summary>
        /// Polar iris map. x is the angle around the iris and y is the radius from 0 at the centre
        /// to 1 at the rim, matching the UVs built in Eye. The fine pigment ripples use 37, 61 and
        /// 93 cycles per turn. edgeShadow darkens the rim by up to 55%, and a brown ring peaks at
        /// radius 0.43.
        /// </summary>
        private static Texture2D IrisTexture()
        {
            Texture2D texture = new Texture2D(128, 64, TextureFormat.RGBA32, true) { name = "Gollum_RadialIris", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
            Color[] pixels = new Color[128 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    float theta = x / 127f * Mathf.PI * 2f, r = y / 63f;
                    float pigment = 0.025f * Mathf.Sin(theta * 37f + r * 8f) + 0.018f * Mathf.Cos(theta * 61f - r * 11f) + 0.012f * Mathf.Sin(theta * 93f + r * 17f);
                    float edgeShadow = 1f - 0.55f * Bell(r, 1f, 0.07f);
                    float brown = Bell(r, 0.43f, 0.13f);
                    pixels[y * 128 + x] = new Color((0.34f + pigment + brown * 0.035f) * edgeShadow, (0.405f + pigment - brown * 0.010f) * edgeShadow, (0.43f + pigment - brown * 0.04f) * edgeShadow);
                }
            }
            texture.SetPixels(pixels);
            texture.Apply(true, false);
            return texture;
        }

        /// <summary>
        /// Replaces the mesh UVs with the head texture layout, worked out from each vertex
        /// position. acos gives an angle from 0 to π, which is the front-half range of FaceTexture.
        /// A lid or lip vertex therefore samples the same texel as the head surface under it. The
        /// width floor avoids dividing by zero where the profile closes.
        /// </summary>
        private static void FaceUV(Mesh mesh)
        {
            List<Vector2> uv = new List<Vector2>();
            foreach (Vector3 v in mesh.vertices)
            {
                float width = Profile(v.y, headWidth);
                // The ratio is clamped because vertices just past the profile edge would otherwise
                // make acos return NaN.
                float theta = Mathf.Acos(Mathf.Max(-1f, Mathf.Min(1f, v.x / Mathf.Max(width, 0.0001f))));
                uv.Add(new Vector2(theta / (Mathf.PI * 2f), (v.y + 0.165f) / 0.365f));
            }
            mesh.SetUVs(0, uv);
        }

        /// <summary>
        /// The left eye (negative side) sits 0.0015 higher than the right.
        /// </summary>
        private static float EyeY(int side) => 0.016f + (side < 0 ? 0.0015f : 0f);

        /// <summary>
        /// Domed cornea height. It is 0.083 plus up to 0.036 inside an ellipse of 0.038 by 0.036
        /// around the eye centre, so it peaks at 0.119. Outside the ellipse the clamp holds it at
        /// the base of 0.083.
        /// </summary>
        private static float EyeZ(float x, float y, int side)
        {
            float lx = (x - side * 0.062f) / 0.038f, ly = (y - EyeY(side)) / 0.036f;
            return 0.083f + 0.036f * Mathf.Sqrt(Mathf.Max(0f, 1f - lx * lx - ly * ly));
        }

        /// <summary>
        /// Point on the eye-opening outline at the given angle. The half-width is 0.034, the upper
        /// half rises 0.020 and the lower half drops 0.017. The -side·a·0.003 term tilts the
        /// outline in opposite directions on the two eyes.
        /// </summary>
        private static Vector3 EyeEdge(float angle, int side)
        {
            float a = Mathf.Cos(angle), b = Mathf.Sin(angle);
            return new Vector3(side * 0.062f + a * 0.034f, EyeY(side) + b * (b > 0f ? 0.020f : 0.017f) - side * a * 0.003f, 0f);
        }

        // Both labial edges share one closed spline.
        private static Vector3 MouthEdge(float angle, float radius = 1f)
        {
            // Outline of the mouth opening, centred at y = -0.105 with half-width 0.052. It rises
            // 0.004 above and drops 0.007 below, and the -0.004·a² term pulls the corners down.
            // radius shrinks the whole outline toward its centre, which lets the cavity mesh fill
            // it as a disc.
            float a = Mathf.Cos(angle), b = Mathf.Sin(angle);
            return new Vector3(a * 0.052f * radius,
                -0.105f + b * (b > 0f ? 0.004f : 0.007f) * radius + 0.0015f * a * radius - 0.004f * a * a * radius, 0f);
        }

        /// <summary>
        /// Exact inverse of EyeEdge. lx recovers cos(angle), and adding side·lx·0.003 undoes the
        /// tilt. 0.0004 and 0.000289 are 0.020² and 0.017², so a point tests inside when it lies
        /// within that outline.
        /// </summary>
        private static bool InEye(float x, float y, int side)
        {
            float lx = (x - side * 0.062f) / 0.034f, ly = y - EyeY(side) + side * lx * 0.003f;
            return lx * lx + ly * ly / (ly > 0f ? 0.0004f : 0.000289f) <= 1f;
        }

        /// <summary>
        /// Binary search for the largest iris radius along direction a that stays inside the eye
        /// opening, starting from the iris centre 0.001 below the eye centre. Twelve halvings of
        /// 0.0225 give a precision of about 5.5e-6. Straight up the result is about 0.021, and
        /// straight down about 0.016. Sideways the outline is wider than 0.0225, so the result sits
        /// just under that cap.
        /// </summary>
        private static float IrisRadius(float a, int side)
        {
            float low = 0f, high = 0.0225f;
            for (int i = 0; i < 12; i++)
            {
                float mid = (low + high) * 0.5f;
                if (InEye(side * 0.062f + Mathf.Cos(a) * mid, EyeY(side) - 0.001f + Mathf.Sin(a) * mid, side)) low = mid; else high = mid;
            }
            return low;
        }

        // Removes triangles anatomically inside the eye and mouth apertures.
        private static void OpenFace(Mesh mesh)
        {
            // Each triangle is dropped if its centroid or any of its corners lies in an eye or
            // mouth hole. Testing the corners as well removes triangles that straddle the rim. The
            // vertices themselves stay in the mesh, unreferenced.
            Vector3[] verts = mesh.vertices;
            List<int> keep = new List<int>();
            int[] tris = mesh.triangles;
            for (int i = 0; i < tris.Length; i += 3)
            {
                bool Opening(Vector3 p)
                {
                    int e = p.x < 0f ? -1 : 1;
                    // Eye holes are 0.038 by 0.024 and the mouth hole is 0.064 by 0.019. Each
                    // boundary falls between the inner and outer edges of the lid or lip band that
                    // covers it, so the cut edge is hidden. The p.z > 0.025 test leaves the back
                    // of the head intact, even where its x and y fall inside an ellipse.
                    float x = (Mathf.Abs(p.x) - 0.062f) / 0.038f, y = (p.y - EyeY(e)) / 0.024f;
                    float m = p.x / 0.064f, n = (p.y + 0.105f) / 0.019f;
                    return p.z > 0.025f && ((x * x + y * y < 1f) || (m * m + n * n < 1f));
                }
                Vector3 centroid = (verts[tris[i]] + verts[tris[i + 1]] + verts[tris[i + 2]]) * (1f / 3f);
                if (!Opening(centroid) && !Opening(verts[tris[i]]) &&
                    !Opening(verts[tris[i + 1]]) && !Opening(verts[tris[i + 2]]))
                {
                    keep.Add(tris[i]); keep.Add(tris[i + 1]); keep.Add(tris[i + 2]);
                }
            }
            mesh.triangles = keep.ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
        }

        /// <summary>
        /// Sweeps an open tube of the given radius, 8 segments round, along center(v) for v from 0
        /// to 1. The path function is called during this call only.
        /// </summary>
        private static GameObject Curve(string name, Transform parent, Func<float, Vector3> center, float radius, Material material, int steps = 14)
        {
            Mesh mesh = Surface(8, steps, (u, v) =>
            {
                // The tangent comes from a difference of ±0.01 clamped to [0, 1], so the ends use
                // one-sided differences. The frame is built against world forward; if the tangent
                // runs parallel to forward, the cross product collapses and the right vector is
                // used instead.
                Vector3 p = center(v), n = center(Mathf.Max(0f, v - 0.01f));
                Vector3 tangent = (center(Mathf.Min(1f, v + 0.01f)) - n).normalized;
                Vector3 normal = Vector3.Cross(tangent, Vector3.forward).normalized;
                if (normal.sqrMagnitude < 0.01f) normal = Vector3.right;
                Vector3 binormal = Vector3.Cross(normal, tangent).normalized;
                float a = u * Mathf.PI * 2f;
                return p + (normal * Mathf.Cos(a) + binormal * Mathf.Sin(a)) * radius;
            }, false, name);
            return Render(name, parent, mesh, material);
        }

        /// <summary>
        /// Grid mesher used by almost every shape here. It makes (longitude + 1) × (latitude + 1)
        /// vertices, repeating the seam column so the UVs run from 0 to 1 without wrapping, and two
        /// triangles per cell. A 20 × 14 grid gives 315 vertices and 560 triangle indices. The
        /// largest grid, the 144 × 104 head, gives 15,225 vertices, which stays within the default
        /// 16-bit index format.
        /// </summary>
        private static Mesh Surface(int longitude, int latitude, Func<float, float, Vector3> shape, bool noise, string label, bool reverse = false)
        {
            List<Vector3> vertices = new List<Vector3>(); List<Vector2> uvs = new List<Vector2>(); List<int> triangles = new List<int>();
            for (int row = 0; row <= latitude; row++)
                for (int col = 0; col <= longitude; col++)
                {
                    float u = col / (float)longitude, v = row / (float)latitude;
                    Vector3 p = shape(u, v);
                    // Optional roughness. It scales each position about the local origin by at
                    // most ±0.6%, and the sin(vπ) factor makes this zero on the first and last
                    // rows, so poles and tube ends are not disturbed.
                    if (noise) p *= 1f + 0.006f * Mathf.Sin(u * Mathf.PI * 10f + v * 7.8f) * Mathf.Sin(u * Mathf.PI * 8f - v * 4.7f) * Mathf.Sin(v * Mathf.PI);
                    vertices.Add(p); uvs.Add(new Vector2(u, v));
                }
            for (int row = 0; row < latitude; row++)
                for (int col = 0; col < longitude; col++)
                {
                    int a = row * (longitude + 1) + col, b = a + longitude + 1;
                    triangles.Add(a); triangles.Add(b); triangles.Add(a + 1);
                    triangles.Add(a + 1); triangles.Add(b); triangles.Add(b + 1);
                }
            // Reversing the triangles flips the winding so that inward-facing
            // shells become outward-facing under backface culling.
            if (reverse)
                for (int i = 0; i < triangles.Count; i += 3)
                {
                    int swap = triangles[i + 1]; triangles[i + 1] = triangles[i + 2]; triangles[i + 2] = swap;
                }
            Mesh mesh = new Mesh { name = label }; mesh.SetVertices(vertices); mesh.SetUVs(0, uvs); mesh.SetTriangles(triangles, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh;
        }

        /// <summary>
        /// Adds a child with a mesh filter and renderer. The mesh and material are assigned as
        /// shared assets, so the static materials are never copied per object.
        /// </summary>
        private static GameObject Render(string name, Transform parent, Mesh mesh, Material material)
        {
            GameObject go = new GameObject(name); go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh; MeshRenderer r = go.AddComponent<MeshRenderer>(); r.sharedMaterial = material; r.shadowCastingMode = ShadowCastingMode.On; r.receiveShadows = true;
            return go;
        }

        /// <summary>
        /// Empty transform used only as a pivot. Passing false to SetParent keeps local as the
        /// position relative to parent.
        /// </summary>
        private static Transform Joint(string name, Transform parent, Vector3 local)
        {
            GameObject go = new GameObject(name); go.transform.SetParent(parent, false); go.transform.localPosition = local; return go.transform;
        }

        /// <summary>
        /// Unit sphere built with v = 0 at the bottom pole. The transform scale stretches it, so
        /// each scale component is a semi-axis length.
        /// </summary>
        private static GameObject Ellipsoid(string name, Transform parent, Vector3 position, Vector3 scale, Material mat, bool rough = true)
        {
            Mesh mesh = Surface(20, 14, (u, v) => { float a = u * Mathf.PI * 2f, t = (1f - v) * Mathf.PI; return new Vector3(Mathf.Cos(a) * Mathf.Sin(t), Mathf.Cos(t), Mathf.Sin(a) * Mathf.Sin(t)); }, rough, name);
            GameObject go = Render(name, parent, mesh, mat); go.transform.localPosition = position; go.transform.localScale = scale; return go;
        }

        /// <summary>
        /// Tapered tube from the local origin to end, modelled along +Y and then rotated onto end.
        /// The radius blends from startRadius to endRadius and is multiplied by 0.68 +
        /// 0.32·sin(vπ), so both ends are pinched to 68% and the middle bulges. The callers add a
        /// Joint at end to chain the next segment from that point.
        /// </summary>
        private static GameObject Bone(string name, Transform parent, Vector3 end, float startRadius, float endRadius, Material mat)
        {
            float length = end.magnitude;
            Mesh mesh = Surface(18, 12, (u, v) => { float a = u * Mathf.PI * 2f, radius = Mathf.Lerp(startRadius, endRadius, v) * (0.68f + 0.32f * Mathf.Sin(v * Mathf.PI)); return new Vector3(Mathf.Cos(a) * radius, v * length, Mathf.Sin(a) * radius); }, true, name);
            GameObject go = Render(name, parent, mesh, mat);
            go.transform.localRotation = Quaternion.FromToRotation(Vector3.up, end.normalized);
            return go;
        }

        private static void Ear(Transform head, int side)
        {
            // A closed lobe whose outline radius goes to zero at v = 0 and v = 1 through t =
            // sin(vπ). The fold subtracts depth only over the first half, where cos(vπ) > 0.
            // Mirroring x by side reverses the triangle winding, so the reverse flag is set for
            // side > 0 only, to keep both ears facing the same way after mirroring.
            Mesh cartilage = Surface(18, 12, (u, v) =>
            {
                float angle = u * Mathf.PI * 2f, t = Mathf.Sin(v * Mathf.PI);
                float folded = Mathf.Cos(v * Mathf.PI) > 0f ? 0.014f * Bell(t, 0f, 0.6f) : 0f;
                return new Vector3(side * (0.163f + Mathf.Sin(angle) * 0.024f * t), -0.015f + Mathf.Cos(angle) * 0.047f * t, 0.003f + 0.012f * Mathf.Cos(v * Mathf.PI) - folded);
            }, true, "folded-ear", side > 0);
            Render(side > 0 ? "rightEar" : "leftEar", head, cartilage, skin);

            // The exposed helix is kept in the same continuous skin but
            // lifted off the side of the skull, reading as a folded ear.
            Curve("earHelix", head, t =>
            {
                // The rim covers 1.9π rather than a full turn, which leaves a small gap in the
                // ring.
                float a = t * Mathf.PI * 1.9f;
                return new Vector3(side * (0.163f + Mathf.Sin(a) * 0.0225f),
                    -0.015f + Mathf.Cos(a) * 0.045f, 0.007f);
            }, 0.0018f, skin);
            Curve("earCrease", head, t =>
            {
                return new Vector3(side * (0.160f + t * 0.010f), 0.004f - t * 0.039f, 0.016f);
            }, 0.0012f, skinDark, 8);
        }

        private static void Eye(Transform head, int side)
        {
            // Each eye is built from layered sheets that all follow EyeZ. A domed disc fills the
            // opening; the iris and pupil are pushed 0.00045 and 0.0008 proud of it so they draw
            // in order without z-fighting; two lid bands then blend the opening rim into the head.
            float cx = side * 0.062f, cy = EyeY(side);
            Mesh ball = Surface(56, 20, (u, v) =>
            {
                // v runs from the eye centre out to the opening outline, so the rim of this disc
                // is exactly the edge that the lids start from.
                Vector3 e = EyeEdge(u * Mathf.PI * 2f, side);
                float x = Mathf.Lerp(cx, e.x, v), y = Mathf.Lerp(cy, e.y, v);
                return new Vector3(x, y, EyeZ(x, y, side));
            }, false, "spherical-cornea-aperture");
            Render("eyeWhite", head, ball, eyeWhite);

            // The iris remains attached to the cornea surface.
            List<Vector2> irisUV = new List<Vector2>();
            // The UV list is filled inside the shape callback. It lines up with the vertices only
            // because Surface calls the shape exactly once per vertex, in the same order it adds
            // them. SetUVs then replaces the grid UVs with (angle, radius / 0.0225) to match
            // IrisTexture.
            Mesh irisMesh = Surface(56, 20, (u, v) =>
            {
                float a = u * Mathf.PI * 2f, r = IrisRadius(a, side) * v;
                float x = cx + Mathf.Cos(a) * r, y = cy - 0.001f + Mathf.Sin(a) * r;
                irisUV.Add(new Vector2(u, r / 0.0225f));
                return new Vector3(x, y, EyeZ(x, y, side) + 0.00045f);
            }, false, "radial-iris-on-cornea");
            irisMesh.SetUVs(0, irisUV);
            Render("iris", head, irisMesh, iris);

            // The pupil radius is fixed at 0.009, below the smallest iris radius found by
            // IrisRadius (about 0.016 straight down), so it stays within the iris.
            Mesh pupilMesh = Surface(40, 10, (u, v) =>
            {
                float a = u * Mathf.PI * 2f;
                float x = cx + Mathf.Cos(a) * 0.009f * v, y = cy - 0.001f + Mathf.Sin(a) * 0.009f * v;
                return new Vector3(x, y, EyeZ(x, y, side) + 0.0008f);
            }, false, "pupil-on-cornea");
            Render("pupil", head, pupilMesh, pupil);

            bool[] topLids = { true, false };
            for (int i = 0; i < topLids.Length; i++)
            {
                bool top = topLids[i];
                Mesh lid = Surface(40, 16, (u, v) =>
                {
                    // The upper lid covers phase 0 to π and the lower lid π to 2π. Each band runs
                    // from the opening outline (v = 0) out to a wider tilted ellipse, 0.056 wide
                    // and 0.045 or 0.043 high.
                    float phase = (u + (top ? 0f : 1f)) * Mathf.PI;
                    float cosine = Mathf.Cos(phase), sine = Mathf.Sin(phase);
                    Vector3 e = EyeEdge(phase, side);
                    float opening = cx + cosine * 0.056f, bulge = cy + sine * (top ? 0.045f : 0.043f) - side * cosine * 0.003f;
                    float x = Mathf.Lerp(e.x, opening, v), y = Mathf.Lerp(e.y, bulge, v);
                    float dx = opening - e.x, dy = bulge - e.y, h = 0.010f;
                    // The slopes are finite differences over 1% of the band direction. Feeding
                    // them to Hermite makes the lid leave the cornea rim, raised by 0.0025, and
                    // land on FaceDepth at the outer edge with matching gradients, so no crease
                    // shows at either join.
                    float innerSlope = (EyeZ(e.x + dx * h, e.y + dy * h, side) - EyeZ(e.x, e.y, side)) / h;
                    float outerSlope = (FaceDepth(opening, bulge) - FaceDepth(opening - dx * h, bulge - dy * h)) / h;
                    float surface = FaceDepth(opening, bulge);
                    float z = Hermite(EyeZ(e.x, e.y, side) + 0.0025f, surface, innerSlope, outerSlope, v);
                    return new Vector3(x, y, z);
                }, false, top ? "fleshy-upper-orbit" : "fleshy-lower-orbit");
                // FaceUV gives the lid the same face-texture coordinates as the head under it, so
                // the skin pattern continues across the join.
                FaceUV(lid);
                Render(top ? "upperEyelid" : "lowerEyelid", head, lid, faceSkin);
            }
        }

        /// <summary>
        /// The dark cavity disc fills MouthEdge from its centre outward, sitting 0.011 behind the
        /// face surface. It is visible through the hole that OpenFace cut. The lip band, the teeth
        /// and the cavity all read FaceDepth, so they follow the head sculpt.
        /// </summary>
        private static void Mouth(Transform head)
        {
            // Recessed oral cavity behind a narrow mouth.
            Mesh opening = Surface(64, 14, (u, v) => { Vector3 p = MouthEdge(u * Mathf.PI * 2f, v); p.z = FaceDepth(p.x, p.y) - 0.011f; return p; }, false, "recessed-oral-cavity");
            Render("mouthOpening", head, opening, mouth);

            // Upper and lower lips are one contiguous fleshy band with a
            // rolled labial rim.
            Mesh folds = Surface(64, 16, (u, v) =>
            {
                // The band runs from MouthEdge (half-width 0.052) out to an ellipse of 0.077 with
                // the same corner droop, which covers the 0.064 hole. It uses the same Hermite
                // slope matching as the lids.
                float angle = u * Mathf.PI * 2f;
                float ca = Mathf.Cos(angle), sa = Mathf.Sin(angle);
                Vector3 edge = MouthEdge(angle);
                float outerX = ca * 0.077f;
                float outerY = -0.105f + sa * (sa > 0f ? 0.025f : 0.031f) + 0.0015f * ca - 0.004f * ca * ca;
                float x = Mathf.Lerp(edge.x, outerX, v), y = Mathf.Lerp(edge.y, outerY, v);
                float dx = outerX - edge.x, dy = outerY - edge.y;
                float innerSlope = (FaceDepth(edge.x + dx * 0.010f, edge.y + dy * 0.010f) -
                                    FaceDepth(edge.x, edge.y)) / 0.010f;
                float outerSlope = (FaceDepth(outerX, outerY) -
                                    FaceDepth(outerX - dx * 0.010f, outerY - dy * 0.010f)) / 0.010f;
                // rolled² is zero at both edges of the band and peaks halfway, so the thickening
                // does not break either join. sa < 0 is the lower half, which gets 0.0025 against
                // 0.0015 for the upper half.
                float rolled = Mathf.Sin(v * Mathf.PI);
                float lipThickness = sa > 0f ? 0.0015f : 0.0025f;
                float z = Hermite(FaceDepth(edge.x, edge.y) + 0.0015f, FaceDepth(outerX, outerY),
                                  innerSlope, outerSlope, v) + rolled * rolled * lipThickness;
                return new Vector3(x, y, z);
            }, false, "thin-asymmetric-lips-and-mouth-folds");
            FaceUV(folds);
            Render("mouthFolds", head, folds, faceSkin);

            for (int i = 0; i < 5; i++)
            {
                // Five teeth at x from -0.040 to 0.036 in steps of 0.019. Each is set 0.002 behind
                // the face surface. Their sizes vary by i % 2 and i % 3: tooth 0 is 0.006 tall and
                // tooth 4 is 0.0077 tall.
                float x = -0.040f + i * 0.019f, y = -0.101f + 0.002f * Mathf.Sin(i * 2.7f), z = FaceDepth(x, y) - 0.002f;
                float half = 0.0045f + (i % 2) * 0.0005f, height = 0.006f + (i % 3) * 0.0017f;
                // Embed the teeth in the labial shadow behind the fold
                // instead of pushing them through the raised mouth skirt.
                Vector3[] pts = new Vector3[] { new Vector3(x - half, y, z), new Vector3(x + half, y, z), new Vector3(x + half * 0.8f, y - height * 0.72f, z + 0.001f), new Vector3(x + half * 0.15f, y - height, z + 0.001f), new Vector3(x - half * 0.8f, y - height * 0.85f, z + 0.001f) };
                // A five-point fan of three triangles. It is single-sided, with the lower tip
                // points 0.001 further out than the top edge.
                Mesh fragment = new Mesh { name = "chipped-tooth" }; fragment.vertices = pts; fragment.triangles = new[] { 0, 2, 1, 0, 3, 2, 0, 4, 3 }; fragment.RecalculateNormals(); fragment.RecalculateBounds();
                Render("wornTooth", head, fragment, teeth);
            }
        }

        /// <summary>
        /// Four fingers at x = -0.042, -0.014, 0.014 and 0.042. Their ends pull toward the middle
        /// (x × 0.37), and the outer two are 0.0195 shorter than the inner two. Each finger chains
        /// a knuckle joint, a bone, a tip joint at the bone end, and a second bone bent forward
        /// with a nail on it. Only the thumb is offset by side.
        /// </summary>
        private static void Hand(Transform parent, int side)
        {
            Ellipsoid("palm", parent, new Vector3(0f, -0.035f, 0.03f), new Vector3(0.054f, 0.080f, 0.027f), skin);
            for (int i = 0; i < 4; i++)
            {
                float x = (i - 1.5f) * 0.028f; Transform knuckle = Joint("finger" + i, parent, new Vector3(x, -0.075f, 0.04f));
                Vector3 end = new Vector3(x * 0.37f, -0.105f + Mathf.Abs(i - 1.5f) * 0.013f, 0.028f);
                Bone("fingerBone", knuckle, end, 0.0125f, 0.008f, skin);
                Transform tip = Joint("fingerTip", knuckle, end);
                Bone("bentFinger", tip, new Vector3(0f, -0.024f, 0.025f), 0.008f, 0.005f, skin);
                Ellipsoid("fingernail", tip, new Vector3(0f, -0.023f, 0.024f), new Vector3(0.006f, 0.010f, 0.003f), nail, false);
            }
            Transform thumb = Joint("thumb", parent, new Vector3(side * 0.045f, -0.015f, 0.025f));
            Bone("thumbBone", thumb, new Vector3(side * 0.055f, -0.060f, 0.025f), 0.019f, 0.009f, skin);
            Ellipsoid("thumbNail", thumb, new Vector3(side * 0.050f, -0.056f, 0.029f), new Vector3(0.010f, 0.011f, 0.003f), nail, false);
        }

        private static void Foot(Transform parent, int side)
        {
            Ellipsoid("longFoot", parent, new Vector3(0f, -0.015f, 0.060f), new Vector3(0.055f, 0.035f, 0.100f), skin);
            for (int i = 0; i < 5; i++)
            {
                // Toe i = 1 reaches furthest, to z = 0.140. Toes 0 and 2 sit 0.010 back and toe 4
                // sits 0.030 back, and toe length shrinks by 0.003 per index.
                float x = (i - 2) * 0.022f, z = 0.140f - Mathf.Abs(i - 1) * 0.010f;
                Ellipsoid("toe" + i, parent, new Vector3(x, -0.014f, z), new Vector3(0.016f, 0.020f, 0.040f - i * 0.003f), skin, true);
                Ellipsoid("toeNail" + i, parent, new Vector3(x, -0.002f, z + 0.026f), new Vector3(0.010f, 0.004f, 0.011f), nail, false);
            }
        }

        /// <summary>
        /// A seven-point outline, in front of or behind the hips according to front. The points are
        /// copied twice: the first copy is fanned one way and the second the opposite way, so the
        /// cloth shows from both sides with its own normals for each. This gives five triangles per
        /// side.
        /// </summary>
        private static void Rag(Transform hips, bool front)
        {
            float z = front ? 1f : -1f;
            Vector3[] sideShape = new[] { new Vector3(-0.120f, 0.025f, z * 0.080f), new Vector3(0.120f, 0.025f, z * 0.080f), new Vector3(0.100f, -0.190f, z * 0.140f), new Vector3(0.033f, -0.235f, z * 0.150f), new Vector3(-0.018f, -0.201f, z * 0.155f), new Vector3(-0.080f, -0.230f, z * 0.140f), new Vector3(-0.120f, -0.150f, z * 0.120f) };
            Vector3[] all = new Vector3[sideShape.Length * 2]; Array.Copy(sideShape, 0, all, 0, sideShape.Length);
            Array.Copy(sideShape, 0, all, sideShape.Length, sideShape.Length);
            List<int> tris = new List<int>();
            for (int i = 1; i < sideShape.Length - 1; i++)
            {
                tris.Add(0); tris.Add(i); tris.Add(i + 1);
                tris.Add(sideShape.Length); tris.Add(sideShape.Length + i + 1); tris.Add(sideShape.Length + i);
            }
            Mesh m = new Mesh { name = "torn-loincloth" }; m.vertices = all; m.triangles = tris.ToArray(); m.RecalculateNormals(); m.RecalculateBounds();
            Render(front ? "frontRag" : "backRag", hips, m, cloth);
        }

        private static GameObject Creature()
        {
            // Hierarchy: root → hips → spine → neck, head and arms, while the legs, rags and belt
            // hang from hips. Local offsets are chained, so moving a joint moves everything below
            // it.
            GameObject root = new GameObject("GollumVisual");
            Transform hips = Joint("hips", root.transform, new Vector3(0f, 0.540f, -0.075f));

            Ellipsoid("pelvis", hips, Vector3.zero, new Vector3(0.115f, 0.120f, 0.085f), skin);
            Transform chest = Joint("spine", hips, new Vector3(0f, 0.180f, 0.065f));
            // Torso shell spanning y from -0.180 to 0.160. It is widest near y = 0.075 and leans
            // forward by 0.070 from bottom to top.
            Mesh ribcage = Surface(32, 28, (u, v) =>
            {
                float angle = u * Mathf.PI * 2f, y = -0.180f + v * 0.340f;
                float width = 0.083f + 0.057f * Bell(y, 0.075f, 0.13f), depth = 0.058f + 0.019f * Bell(y, 0.085f, 0.10f);
                // Close the lower sternum/xiphoid area instead of opening a
                // front window that shows the hips through the torso.
                float closure = Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Pow(v * 2f - 1f, 8f)));
                // sqrt(1 - (2v - 1)^8) stays near 1 for most of the height (0.998 at v = 0.25) and
                // drops to 0 only close to v = 0 and v = 1. The shell therefore closes at both
                // ends.
                width *= closure; depth *= closure;
                float x = Mathf.Cos(angle) * width;
                float z = Mathf.Sin(angle) * depth + 0.025f + v * 0.070f;
                // Only the front half gets five shallow grooves, which slope upward as |x| grows,
                // and a broad central hollow.
                if (Mathf.Sin(angle) > 0f)
                {
                    float shallowDepression = 0f;
                    for (int i = 0; i < 5; i++) shallowDepression += 0.0024f * Bell(y, 0.085f - i * 0.031f + 0.070f * Mathf.Abs(x), 0.006f);
                    z += Mathf.Sin(angle) * (shallowDepression - 0.009f * Bell(x, 0f, 0.034f) * Bell(y, -0.040f, 0.090f));
                }
                return new Vector3(x, y, z);
            }, true, "sunken-chest-under-skin");
            Render("gauntTorso", chest, ribcage, skin);
            Curve("leftCollarbone", chest, t => new Vector3(-0.015f - t * 0.115f, 0.105f - 0.028f * t, 0.144f - 0.021f * t), 0.003f, skinLight);
            Curve("rightCollarbone", chest, t => new Vector3(0.015f + t * 0.115f, 0.105f - 0.028f * t, 0.144f - 0.021f * t), 0.003f, skinLight);

            Transform neck = Joint("neckBase", chest, new Vector3(0f, 0.105f, 0.105f));
            Bone("neck", neck, new Vector3(0f, 0.110f, 0.140f), 0.046f, 0.044f, skin);
            Transform headTransform = Joint("head", chest, new Vector3(0f, 0.215f, 0.245f));
            // Gollum's narrower, less domed head with relatively larger eyes.
            headTransform.localScale = new Vector3(0.88f, 0.98f, 0.95f);
            // One closed head mesh with sculpted features, leaving the eye
            // and lip openings empty.
            Mesh headMesh = Surface(144, 104, (u, v) => { float angle = u * Mathf.PI * 2f, y = -0.165f + v * 0.365f; float x = Mathf.Cos(angle) * Profile(y, headWidth); float z = Mathf.Sin(angle) < 0f ? Profile(y, headCenter) + Mathf.Sin(angle) * Profile(y, headDepth) : FaceDepth(x, y); return new Vector3(x, y, z); }, false, "anatomical-cranium-cheekbones-nose-and-jaw");
            // The head mesh takes its back half from the plain elliptical profile and its front
            // half from FaceDepth; the two agree where sin(angle) = 0. The openings have to be cut
            // before the mesh is rendered. Everything parented to headTransform inherits the
            // non-uniform head scale, so all facial parts stay aligned.
            OpenFace(headMesh);
            Render("sculptedHead", headTransform, headMesh, faceSkin);
            Eye(headTransform, -1);
            Eye(headTransform, 1);
            Ear(headTransform, -1); Ear(headTransform, 1);
            for (int side = -1; side <= 1; side += 2)
            {
                float x = side * 0.017f, y = -0.05f;
                // The nostrils are flattened dark ellipsoids placed 0.0005 proud of the surface at
                // x = ±0.017, so they follow the sculpted nose.
                Ellipsoid("nostril", headTransform, new Vector3(x, y, FaceDepth(x, y) + 0.0005f), new Vector3(0.0045f, 0.0017f, 0.001f), mouth, false);
            }
            Mouth(headTransform);

            // Thin stringy hair strands.
            for (int i = 0; i < 11; i++)
            {
                // Eleven strand roots lie on an ellipse of 0.105 by 0.060 at y = 0.145. Each
                // strand falls 0.190 plus 0 to 0.036 depending on i % 3, and sweeps up to 0.090
                // backward. The lambda reads i, which the for loop shares across iterations; this
                // is correct only because Curve evaluates the lambda before the loop advances.
                float a = i / 11f * Mathf.PI * 2f; Vector3 start = new Vector3(Mathf.Cos(a) * 0.105f, 0.145f, Mathf.Sin(a) * 0.060f - 0.025f);
                Curve("stringyHair", headTransform, t => new Vector3(start.x * (1f + 0.26f * Mathf.Sin(t * Mathf.PI * 0.75f)), start.y - t * (0.190f + i % 3 * 0.018f), start.z - (1f - Mathf.Cos(t * Mathf.PI * 0.5f)) * 0.090f), 0.0007f, hair, 12);
            }

            // Long, narrow, skeletal arms with thin tapering limbs.
            for (int side = -1; side <= 1; side += 2)
            {
                // Each arm chains shoulder → upper arm → elbow pivot → forearm → wrist pivot.
                // Offsets and wrist rotations are mirrored by side.
                string s = side < 0 ? "left" : "right";
                Transform shoulder = Joint(s + "Arm", chest, new Vector3(side * 0.146f, 0.102f, 0.105f));
                Ellipsoid("shoulder", shoulder, new Vector3(0f, -0.015f, 0f), new Vector3(0.038f, 0.050f, 0.038f), skin);
                Vector3 elbow = new Vector3(side * 0.080f, -0.255f, 0.075f);
                Bone("upperArm", shoulder, elbow, 0.041f, 0.028f, skin);
                Transform forearmPivot = Joint(s + "Forearm", shoulder, elbow);
                Ellipsoid("elbow", forearmPivot, Vector3.zero, new Vector3(0.026f, 0.031f, 0.027f), skin);
                Vector3 wrist = new Vector3(side * 0.018f, -0.250f, 0.140f);
                Bone("forearm", forearmPivot, wrist, 0.030f, 0.019f, skin);
                Transform handPivot = Joint(s + "Hand", forearmPivot, wrist);
                handPivot.localRotation = Quaternion.Euler(-18f, -9f * side, 8f * side);
                Hand(handPivot, side);
            }

            // Legs come out of a thin waist.
            for (int side = -1; side <= 1; side += 2)
            {
                // Each leg chains hip → thigh → knee pivot → shin → ankle pivot. The ankle turns
                // 12° outward, mirrored by side.
                string s = side < 0 ? "left" : "right";
                Transform leg = Joint(s + "Leg", hips, new Vector3(side * 0.105f, -0.025f, 0f));
                Vector3 knee = new Vector3(side * 0.055f, -0.190f, 0.235f);
                Bone("thigh", leg, knee, 0.059f, 0.035f, skin);
                Transform shinPivot = Joint(s + "Shin", leg, knee);
                Ellipsoid("knee", shinPivot, new Vector3(0f, 0f, 0.008f), new Vector3(0.033f, 0.030f, 0.027f), skin);
                Vector3 ankle = new Vector3(-side * 0.015f, -0.250f, -0.030f);
                Bone("shin", shinPivot, ankle, 0.036f, 0.023f, skin);
                Transform footPivot = Joint(s + "Foot", shinPivot, ankle);
                footPivot.localRotation = Quaternion.Euler(0f, 12f * side, 0f);
                Foot(footPivot, side);
            }

            Rag(hips, true); Rag(hips, false);
            Ellipsoid("ragBelt", hips, new Vector3(0f, 0.022f, 0f), new Vector3(0.118f, 0.013f, 0.087f), cloth, false);
            return root;
        }

        /// <summary>
        /// Builds one engraved line as a strip of 7 sections × 2 edges = 14 vertices and 12
        /// triangles, with a half-width of 0.00065. Strip coordinates are laid out flat, with x
        /// along the ring and y across the tube, then wrapped onto the torus outer surface. a and b
        /// must differ, because length divides the edge offsets.
        /// </summary>
        private static void RuneStroke(List<Vector3> points, List<int> indices, float angle, Vector2 a, Vector2 b)
        {
            int offset = points.Count;
            float dx = b.x - a.x, dy = b.y - a.y, length = Mathf.Sqrt(dx * dx + dy * dy), width = 0.00065f;
            float n1 = -dy / length * width, n2 = dx / length * width;
            for (int part = 0; part <= 6; part++)
                for (int side = -1; side <= 1; side += 2)
                {
                    float t = part / 6f;
                    float localX = Mathf.Lerp(a.x, b.x, t) + n1 * side;
                    float localY = Mathf.Lerp(a.y, b.y, t) + n2 * side;
                    // major + sqrt(tube² - y²) is the torus outer surface at height y. The added
                    // 0.00018 lifts the strip off the gold. If |y| exceeded 0.025 the square root
                    // would turn negative; the strokes stay within about ±0.0097.
                    float radius = 0.135f + Mathf.Sqrt(0.025f * 0.025f - localY * localY) + 0.00018f;
                    // Dividing the arc length by the radius turns a flat x offset into an angle,
                    // so the strokes keep their width around the curve.
                    float theta = angle + localX / radius;
                    points.Add(new Vector3(Mathf.Cos(theta) * radius, localY, Mathf.Sin(theta) * radius));
                }
            for (int p = 0; p < 12; p += 2)
            {
                indices.Add(offset + p); indices.Add(offset + p + 2); indices.Add(offset + p + 1);
                indices.Add(offset + p + 1); indices.Add(offset + p + 2); indices.Add(offset + p + 3);
            }
        }

        private static GameObject Ring()
        {
            GameObject root = new GameObject("RingVisual");
            const float majorRadius = 0.135f, tube = 0.025f;
            // Torus with a major radius of 0.135 and a tube radius of 0.025 lying in the XZ plane.
            // Its outer equator is at radius 0.16, where RuneStroke places the engraving.
            Mesh metal = Surface(96, 18, (u, v) =>
            {
                float a = u * Mathf.PI * 2f, b = v * Mathf.PI * 2f, r = majorRadius + tube * Mathf.Cos(b);
                return new Vector3(r * Mathf.Cos(a), tube * Mathf.Sin(b), r * Mathf.Sin(a));
            }, false, "gold-ring");
            Render("OneRing", root.transform, metal, gold);

            // Embossed rune ribbons hugging only the outer tube.
            List<Vector3> points = new List<Vector3>();
            List<int> indices = new List<int>();
            // There are 32 glyphs, each centred half a step into its own 1/32 slice of a turn.
            // Each has a vertical stroke and a diagonal that alternates direction by parity. Every
            // third glyph (11 of the 32) adds a third stroke, which gives 75 strokes and 1,050
            // vertices in one mesh.
            const int glyphs = 32;
            for (int glyph = 0; glyph < glyphs; glyph++)
            {
                float angle = (glyph + 0.5f) * Mathf.PI * 2f / glyphs;
                RuneStroke(points, indices, angle, new Vector2(0f, -0.009f), new Vector2(0f, 0.009f));
                RuneStroke(points, indices, angle, new Vector2(0f, 0.002f), new Vector2((glyph % 2 == 0 ? 1f : -1f) * 0.005f, 0.007f));
                if (glyph % 3 == 0)
                    RuneStroke(points, indices, angle, new Vector2(-0.004f, -0.004f), new Vector2(0f, 0.001f));
            }
            Mesh runes = new Mesh { name = "curved-engraving" };
            runes.SetVertices(points); runes.SetTriangles(indices, 0);
            runes.RecalculateNormals(); runes.RecalculateBounds();
            Render("engravedRunes", root.transform, runes, rune);
            return root;
        }

        /// <summary>
        /// The materials must exist before building, because the builders read the static fields.
        /// The new root is built at the world origin and then attached with local values kept, so
        /// it sits at parent's origin with identity rotation and scale.
        /// </summary>
        public static GameObject CreateRing(Transform parent) { EnsureMaterials(); GameObject r = Ring(); r.transform.SetParent(parent, false); return r; }
        public static GameObject CreateGollum(Transform parent) { EnsureMaterials(); GameObject g = Creature(); g.transform.SetParent(parent, false); return g; }
    }
}

/*
 * Builds the material for one piece by copying a cached template material, or a plain shader when
 * the template isn't found. It then sets only the properties that the shader actually has. A
 * negative shine or value noise, or a null metal colour, leaves that property as the template had
 * it. On clients it also loads the diffuse, normal and metallic PNGs named after the piece from
 * Assets.Dir.
 */
using System.IO;
using Jotunn.Managers;
using UnityEngine;

namespace EvlaLio
{
    internal sealed class PieceLook
    {
        internal readonly Material Material;

        internal PieceLook(
            string name,
            float brightness,
            float shine,
            string templateName = "ironchest",
            Color? metalColor = null,
            float valueNoise = -1f)
        {
            Material template = PrefabManager.Cache.GetPrefab<Material>(templateName);
            Material = template
                ? new Material(template)
                : new Material(Shader.Find("Custom/Piece") ?? Shader.Find("Standard"));
            if (!template) Plugin.Log.LogWarning("The material " + templateName + " wasn't found; using a plain one.");
            Material.name = "potato_" + name;

            // Full metallic is set regardless of the arguments, and the metallic texture then
            // controls it.
            if (Material.HasProperty("_Metallic")) Material.SetFloat("_Metallic", 1f);
            if (Material.HasProperty("_BumpScale")) Material.SetFloat("_BumpScale", 1f);
            if (Material.HasProperty("_Color")) Material.SetColor("_Color", new Color(brightness, brightness, brightness, 1f));
            if (shine >= 0f && Material.HasProperty("_MetallicAlphaGloss")) Material.SetFloat("_MetallicAlphaGloss", shine);
            if (shine >= 0f && Material.HasProperty("_GlossMapScale")) Material.SetFloat("_GlossMapScale", shine);
            if (metalColor.HasValue && Material.HasProperty("_MetalColor")) Material.SetColor("_MetalColor", metalColor.Value);
            if (valueNoise >= 0f && Material.HasProperty("_ValueNoise")) Material.SetFloat("_ValueNoise", valueNoise);
            // Vertex value noise is turned off whenever value noise is given.
            if (valueNoise >= 0f && Material.HasProperty("_ValueNoiseVertex")) Material.SetFloat("_ValueNoiseVertex", 0f);

            // The textures are cosmetic; a server never looks.
            if (GUIManager.IsHeadless()) return;
            SetTexture("_MainTex", name + "_d.png", false);
            SetTexture("_BumpMap", name + "_n.png", true);
            Texture2D metallic = SetTexture("_MetallicTex", name + "_m.png", true);
            // The metallic texture is set under both property names, so it reaches shaders that
            // use either one.
            if (metallic && Material.HasProperty("_MetallicGlossMap")) Material.SetTexture("_MetallicGlossMap", metallic);
        }

        /// <summary>
        /// Returns null without touching the material when the shader lacks the property or the
        /// file can't be found or decoded.
        /// </summary>
        private Texture2D SetTexture(string property, string file, bool linear)
        {
            if (!Material.HasProperty(property)) return null;
            string path = Path.Combine(Assets.Dir, file);
            if (!File.Exists(path)) { Plugin.Log.LogWarning("Missing " + path); return null; }

            // The 2x2 size is only a placeholder, because LoadImage resizes the texture. Linear is
            // used for normal and metallic data, and sRGB for colour.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = Path.GetFileNameWithoutExtension(file), wrapMode = TextureWrapMode.Repeat };
            if (!texture.LoadImage(File.ReadAllBytes(path), true)) { Plugin.Log.LogWarning("Couldn't read " + path); return null; }
            // Point filtering shows each texel as a hard-edged square.
            texture.filterMode = FilterMode.Point;
            Material.SetTexture(property, texture);
            return texture;
        }
    }
}

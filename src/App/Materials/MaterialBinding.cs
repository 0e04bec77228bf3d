using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Strings;
using UnityEngine;
using Valsafen;

namespace App.Materials
{
    /// <summary>
    /// One material of a model at one texture level: a copy of the model's template material
    /// (the transparent one for blended materials) with its textures loaded through the
    /// GeometryData loaders and its properties set by MaterialApplier. The copy is shared by
    /// every node that uses the binding and destroyed with the last release.
    /// </summary>
    internal class MaterialBinding : AsyncResourceLoader<Material>
    {
        // Texture slots, in the order of the MaterialTextures fields.
        private const int BaseColour = 0;
        private const int MetalRoughness = 1;
        private const int Emissive = 2;
        private const int Normal = 3;
        private const int Occlusion = 4;
        private const int Diffuse = 5;
        private const int SpecularGlossiness = 6;
        private const int ShadeMultiply = 7;
        private const int ShadingShift = 8;
        private const int Matcap = 9;
        private const int RimMultiply = 10;
        private const int OutlineWidthMultiply = 11;
        private const int UvAnimationMask = 12;
        private const int SlotCount = 13;

        private readonly string _name;
        private readonly XrgcMaterial _properties;
        private XrgcMaterial _embeddedProperties;
        private readonly Dictionary<string, GeometryData> _textureSources;
        private readonly Material _opaqueTemplate;
        private readonly Material _transparentTemplate;
        private readonly MaterialFlags _flags;
        // The texture view name of each slot, or null.
        private readonly string[] _textureFiles = new string[SlotCount];

        private Material _material;
        private MaterialTextures _textures;
        private List<ReferenceHandle<Texture2D>> _textureHandles;

        /// <summary>
        /// Format 0.0.6 and later: the material's map fields index the model's texture table, and
        /// lodSlot picks the level of each texture (clamped to the levels it has).
        /// </summary>
        internal MaterialBinding(string material, int lodSlot, XrgcMaterial properties, VrmGltfParser.Texture[] textures, Dictionary<string, GeometryData> textureSources, Material opaque, Material transparent, MaterialFlags flags)
            : this(material, properties, textureSources, opaque, transparent, flags)
        {
            _textureFiles[BaseColour] = FindTextureFile(textures, properties.albedoMap, lodSlot);
            _textureFiles[MetalRoughness] = FindTextureFile(textures, properties.metalRoughnessMap, lodSlot);
            _textureFiles[Emissive] = FindTextureFile(textures, properties.emissiveMap, lodSlot);
            _textureFiles[Normal] = FindTextureFile(textures, properties.normalMap, lodSlot);
            _textureFiles[Occlusion] = FindTextureFile(textures, properties.occlusionMap, lodSlot);
            _textureFiles[Diffuse] = FindTextureFile(textures, properties.diffuseMap, lodSlot);
            _textureFiles[SpecularGlossiness] = FindTextureFile(textures, properties.specularGlossinessMap, lodSlot);
            _textureFiles[ShadeMultiply] = FindTextureFile(textures, properties.mtoonShadeMultiplyMap, lodSlot);
            _textureFiles[ShadingShift] = FindTextureFile(textures, properties.mtoonShadingShiftMap, lodSlot);
            _textureFiles[Matcap] = FindTextureFile(textures, properties.mtoonMatcapMap, lodSlot);
            _textureFiles[RimMultiply] = FindTextureFile(textures, properties.mtoonRimMultiplyMap, lodSlot);
            _textureFiles[OutlineWidthMultiply] = FindTextureFile(textures, properties.mtoonOutlineWidthMultiplyMap, lodSlot);
            _textureFiles[UvAnimationMask] = FindTextureFile(textures, properties.mtoonUvAnimationMaskMap, lodSlot);
        }

        /// <summary>
        /// Formats 0.0.4 and 0.0.5: the textures are named per slot on the node that uses the
        /// material.
        /// </summary>
        internal MaterialBinding(string material, XrgcMaterial properties, VrmGltfParser.ModelNode node, int slot, Dictionary<string, GeometryData> textureSources, Material opaque, Material transparent, MaterialFlags flags)
            : this(material, properties, textureSources, opaque, transparent, flags)
        {
            SetNodeTextureFiles(node, slot);
        }

        /// <summary>
        /// Formats before 0.0.4: the textures are named on the node, and the material description
        /// arrives later with the mesh (SetEmbeddedMaterial).
        /// </summary>
        internal MaterialBinding(string id, VrmGltfParser.ModelNode node, int slot, Dictionary<string, GeometryData> textureSources, Material opaque, Material transparent, MaterialFlags flags)
            : this(id, null, textureSources, opaque, transparent, flags)
        {
            SetNodeTextureFiles(node, slot);
        }

        private MaterialBinding(string name, XrgcMaterial properties, Dictionary<string, GeometryData> textureSources, Material opaque, Material transparent, MaterialFlags flags)
        {
            _name = name;
            _properties = properties;
            _textureSources = textureSources;
            _opaqueTemplate = opaque;
            _transparentTemplate = transparent;
            _flags = flags;
        }

        /// <summary>
        /// The material description stored in the mesh file. It takes precedence over the one
        /// from the configuration, and is applied at once if the material is already built.
        /// </summary>
        internal void SetEmbeddedMaterial(XrgcMaterial properties)
        {
            _embeddedProperties = properties;
            if (_material != null)
            {
                MaterialApplier.ApplyMaterial(_material, _textures, properties, _flags);
            }
        }

        private XrgcMaterial GetProperties()
        {
            return _embeddedProperties ?? _properties ?? new XrgcMaterial();
        }

        private void SetNodeTextureFiles(VrmGltfParser.ModelNode node, int slot)
        {
            _textureFiles[BaseColour] = ModelBatch.GetAt(node.colorMap, slot);
            _textureFiles[MetalRoughness] = ModelBatch.GetAt(node.metRoughMap, slot);
            _textureFiles[Emissive] = ModelBatch.GetAt(node.emissiveMap, slot);
            _textureFiles[Normal] = ModelBatch.GetAt(node.normalMap, slot);
            _textureFiles[Occlusion] = ModelBatch.GetAt(node.occlusionMap, slot);
            _textureFiles[Diffuse] = ModelBatch.GetAt(node.diffuseMap, slot);
            _textureFiles[SpecularGlossiness] = ModelBatch.GetAt(node.specularGlossinessMap, slot);
        }

        /// <summary>
        /// A map index names the texture whose index field equals it; -1 means no texture.
        /// </summary>
        private static string FindTextureFile(VrmGltfParser.Texture[] textures, int mapIndex, int lodSlot)
        {
            VrmGltfParser.Texture texture = mapIndex < 0 ? null : Array.Find(textures, t => t.index == mapIndex);
            if (texture == null)
            {
                return null;
            }
            return texture.lods[Math.Min(lodSlot, texture.lods.Length - 1)].file;
        }

        protected override async Task<Material> LoadAsync(LoadRequest request, CancellationToken ct)
        {
            // Every texture load starts before the first await, so its range joins the shared
            // request before the request runs.
            var loads = new Task<ReferenceHandle<Texture2D>>[SlotCount];
            for (int slot = 0; slot < SlotCount; slot++)
            {
                string file = _textureFiles[slot];
                if (file != null && _textureSources.TryGetValue(file, out GeometryData source))
                {
                    loads[slot] = source.GetAsync(request, ct);
                }
            }

            var textures = new MaterialTextures();
            var handles = new List<ReferenceHandle<Texture2D>>();
            Material material = null;
            int awaited = 0;
            try
            {
                for (; awaited < SlotCount; awaited++)
                {
                    if (loads[awaited] == null)
                    {
                        continue;
                    }
                    // A texture that fails to load leaves its slot empty; the loader has already
                    // logged it.
                    ReferenceHandle<Texture2D> handle = await loads[awaited];
                    if (handle != null)
                    {
                        handles.Add(handle);
                        SetSlot(textures, awaited, handle.Value);
                    }
                }
                ct.ThrowIfCancellationRequested();

                XrgcMaterial properties = GetProperties();
                Material template = properties.alphaMode == (byte)AlphaMode.Blend ? _transparentTemplate : _opaqueTemplate;
                material = template != null ? new Material(template) : new Material(Shader.Find(StringTable.Text267()));
                material.name = _name;
                MaterialApplier.ApplyMaterial(material, textures, properties, _flags);
            }
            catch
            {
                foreach (ReferenceHandle<Texture2D> handle in handles)
                {
                    handle.Dispose();
                }
                for (int slot = awaited + 1; slot < SlotCount; slot++)
                {
                    if (loads[slot] != null)
                    {
                        DisposeWhenLoaded(loads[slot]);
                    }
                }
                DestroyMaterial(material);
                throw;
            }

            _material = material;
            _textures = textures;
            _textureHandles = handles;
            return material;
        }

        /// <summary>
        /// Gives back a texture reference that arrives after the load was abandoned.
        /// </summary>
        private static async void DisposeWhenLoaded(Task<ReferenceHandle<Texture2D>> load)
        {
            try
            {
                ReferenceHandle<Texture2D> handle = await load;
                handle?.Dispose();
            }
            catch (Exception)
            {
            }
        }

        private static void SetSlot(MaterialTextures textures, int slot, Texture texture)
        {
            switch (slot)
            {
                case BaseColour: textures.BaseColor = texture; break;
                case MetalRoughness: textures.MetalRoughness = texture; break;
                case Emissive: textures.Emissive = texture; break;
                case Normal: textures.Normal = texture; break;
                case Occlusion: textures.Occlusion = texture; break;
                case Diffuse: textures.Diffuse = texture; break;
                case SpecularGlossiness: textures.SpecularGlossiness = texture; break;
                case ShadeMultiply: textures.ShadeMultiply = texture; break;
                case ShadingShift: textures.ShadingShift = texture; break;
                case Matcap: textures.Matcap = texture; break;
                case RimMultiply: textures.RimMultiply = texture; break;
                case OutlineWidthMultiply: textures.OutlineWidthMultiply = texture; break;
                case UvAnimationMask: textures.UvAnimationMask = texture; break;
            }
        }

        private static void DestroyMaterial(Material material)
        {
            if (material == null)
            {
                return;
            }
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(material);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(material);
            }
        }

        protected override void OnLastRelease()
        {
            DestroyMaterial(_material);
            _material = null;
            _textures = null;
            if (_textureHandles != null)
            {
                foreach (ReferenceHandle<Texture2D> handle in _textureHandles)
                {
                    handle.Dispose();
                }
                _textureHandles = null;
            }
        }
    }
}

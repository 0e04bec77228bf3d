/*
 * Copies a parsed material description (XrgcMaterial plus its MaterialTextures) onto a Unity
 * Material by writing shader properties whose names come from StringTable. ApplyMaterial is the
 * entry point: it picks exactly one setter, either the Mtoon handler, the render-pipeline setter,
 * or the built-in unlit, metallic or specular setter, based on flags in the description, the
 * shader name and RenderPipelineInfo. Each setter writes scalar factors directly, and writes a
 * texture together with its UV data only when that texture is non-null. The built-in setters
 * convert most colors with Color.gamma and send UV rotation as a sine/cosine pair from
 * GetUvRotation, while the pipeline setter passes vectors through unchanged. The class keeps no
 * state between calls, and every effect lands on the Material passed in.
 */
using Strings;
using Valsafen;
using UnityEngine;
namespace App.Materials
{
    internal static class MaterialApplier
    {
        /// <summary>
        /// Dispatches to exactly one setter, tested in this order: the Mtoon path, then an active
        /// render pipeline, then unlit, then usePbrMR, and otherwise the specular setter.
        /// properties is dereferenced here before any setter's null guard runs, so it must be
        /// non-null. Example: with no pipeline and both unlit and usePbrMR set, the unlit setter
        /// runs, and it takes its color from albedo because usePbrMR is true.
        /// </summary>
        public static void ApplyMaterial(Material material, MaterialTextures textures, XrgcMaterial properties, MaterialFlags flags)
        {
            // Handle MToon materials with a custom property handler 
            if (properties.useMtoon &&
                material.shader.name.Contains(StringTable.Text72()))
            {
                // Both conditions are required. If useMtoon is set but the shader name lacks the
                // StringTable.Text72() string, control falls through to the ordinary dispatch
                // below. The return keeps the generic setters from also writing to this material.
                MtoonMaterialProperties(material, textures, properties, flags);
                return;
            }

            // With a pipeline active, unlit and metallic-roughness materials are both handled
            // inside SetPipelineMaterialProperties, so the unlit and usePbrMR checks below only
            // matter when no pipeline is active.
            if (RenderPipelineInfo.IsRenderPipelineActive())
            {
                SetPipelineMaterialProperties(material, textures, properties, flags);
            }
            else if (properties.unlit)
            {
                SetUnlitMaterialProperties(material, textures, properties, flags);
            }
            else if (properties.usePbrMR)
            {
                SetStandardMetallicMaterialProperties(material, textures, properties, flags);
            }
            else
            {
                // Reached when neither unlit nor usePbrMR is set, so the data is treated as
                // specular-glossiness.
                SetSpecularMaterialProperties(material, textures, properties, flags);
            }
        }

        /// <summary>
        /// Sets only the base color and picks the property the same way ApplyMaterial does. With a
        /// pipeline it writes a vector to the property the pipeline setter uses for albedo.
        /// Otherwise it calls SetColor on the property the built-in setters use for albedo, diffuse
        /// or unlit color. The color is written exactly as passed, with no gamma conversion.
        /// </summary>
        public static void SetColorProperty(Material material, Color color)
        {
            // The RGBA channels are copied one to one into x, y, z and w, so SetVector receives
            // the same four numbers SetColor would.
            var vectorColor = new Vector4(color.r, color.g, color.b, color.a);

            if (RenderPipelineInfo.IsRenderPipelineActive())
                material.SetVector(StringTable.Text73(), vectorColor);
            else
                material.SetColor(StringTable.Text74(), color);
        }

        /// <summary>
        /// Chooses blocks by flags rather than by inspecting the shader. The albedo block runs for
        /// metallic or unlit data, metal-roughness only for metallic, the emissive, normal and
        /// occlusion blocks for anything not unlit, and diffuse/specular only when neither flag is
        /// set. No HasProperty checks are made and no UV rotation is sent. Every UV transform is
        /// packed as (scaleX, scaleY, offsetX, offsetY).
        /// </summary>
        private static void SetPipelineMaterialProperties(Material material, MaterialTextures textures, XrgcMaterial properties, MaterialFlags flags)
        {
            if (properties.usePbrMR || properties.unlit)
            {
                // Albedo is passed through in linear form. Unlike the built-in setters, this path
                // applies no .gamma conversion.
                var albedo = new Vector4(
                    properties.albedo.x, properties.albedo.y, properties.albedo.z, properties.albedo.w);

                material.SetVector(StringTable.Text73(), albedo);

                if (textures.BaseColor != null)
                {
                    material.SetTexture(StringTable.Text75(), textures.BaseColor);
                    // The UV-set index is written only together with its texture, so a material
                    // with no base color texture keeps whatever index it already had.
                    material.SetFloat(StringTable.Text76(), properties.albedoUvs);
                    // Scale goes in xy and offset in zw. For example, scale (2, 2) with offset
                    // (0.5, 0) becomes (2, 2, 0.5, 0).
                    material.SetVector(StringTable.Text77(),
                        new Vector4
                        {
                            x = properties.albedoUvScale.x,
                            y = properties.albedoUvScale.y,
                            z = properties.albedoUvOffset.x,
                            w = properties.albedoUvOffset.y
                        });
                }
            }

            if (properties.usePbrMR)
            {
                // Packs the two scalars into the middle channels, and x and w are always zero. For
                // example, roughness 0.4 and metalness 1 give (0, 0.4, 1, 0).
                var metalRoughness = new Vector4(
                    0.0f, properties.roughness, properties.metalness, 0.0f);

                material.SetVector(StringTable.Text78(), metalRoughness);

                if (textures.MetalRoughness != null)
                {
                    material.SetTexture(StringTable.Text79(), textures.MetalRoughness);
                    material.SetFloat(StringTable.Text80(), properties.metalRoughnessUvs);
                    material.SetVector(StringTable.Text81(),
                        new Vector4
                        {
                            x = properties.metalRoughnessUvScale.x,
                            y = properties.metalRoughnessUvScale.y,
                            z = properties.metalRoughnessUvOffset.x,
                            w = properties.metalRoughnessUvOffset.y
                        });
                }
            }

            if (!properties.unlit)
            {
                // Multiplying the whole Vector4 also scales w, so w ends up equal to
                // emissiveStrength rather than 1. For example, scale (1, 0.5, 0) with strength 2
                // gives (2, 1, 0, 2).
                var emissiveFactor = new Vector4(
                    properties.emissiveScale.x, properties.emissiveScale.y, properties.emissiveScale.z, 1.0f) *
                    properties.emissiveStrength;

                material.SetVector(StringTable.Text82(), emissiveFactor);

                if (textures.Emissive != null)
                {
                    material.SetTexture(StringTable.Text83(), textures.Emissive);
                    material.SetFloat(StringTable.Text84(), properties.emissiveUvs);
                    material.SetVector(StringTable.Text85(),
                        new Vector4
                        {
                            x = properties.emissiveUvScale.x,
                            y = properties.emissiveUvScale.y,
                            z = properties.emissiveUvOffset.x,
                            w = properties.emissiveUvOffset.y
                        });
                }

                // Normal and occlusion textures are never bound for unlit data because this block
                // sits under the !unlit check. The normal scale is not written on this path.
                if (textures.Normal != null)
                {
                    material.SetTexture(StringTable.Text86(), textures.Normal);
                    material.SetFloat(StringTable.Text87(), properties.normalUvs);
                    material.SetVector(StringTable.Text88(),
                        new Vector4
                        {
                            x = properties.normalUvScale.x,
                            y = properties.normalUvScale.y,
                            z = properties.normalUvOffset.x,
                            w = properties.normalUvOffset.y
                        });
                }

                if (textures.Occlusion != null)
                {
                    material.SetTexture(StringTable.Text89(), textures.Occlusion);
                    // Occlusion strength is written only when an occlusion texture exists. Without
                    // one, the property keeps its previous value.
                    material.SetFloat(StringTable.Text90(), properties.occlusionScale);
                    material.SetFloat(StringTable.Text91(), properties.occlusionUvs);
                    material.SetVector(StringTable.Text92(),
                        new Vector4
                        {
                            x = properties.occlusionUvScale.x,
                            y = properties.occlusionUvScale.y,
                            z = properties.occlusionUvOffset.x,
                            w = properties.occlusionUvOffset.y
                        });
                }
            }

            // Only specular-glossiness data reaches this block, so metallic or unlit data never
            // touches the diffuse or specular properties.
            if (!properties.usePbrMR && !properties.unlit)
            {
                var diffuseFactor = new Vector4(
                    properties.diffuseColor.x, properties.diffuseColor.y, properties.diffuseColor.z, properties.diffuseColor.w);
                
                material.SetVector(StringTable.Text93(), diffuseFactor);

                if (textures.Diffuse != null)
                {
                    material.SetTexture(StringTable.Text94(), textures.Diffuse);
                    material.SetFloat(StringTable.Text95(), properties.diffuseUvs);
                    material.SetVector(StringTable.Text96(),
                        new Vector4
                        {
                            x = properties.diffuseUvScale.x,
                            y = properties.diffuseUvScale.y,
                            z = properties.diffuseUvOffset.x,
                            w = properties.diffuseUvOffset.y
                        });
                }

                // Glossiness rides in the w channel, so no separate alpha from specularColor is
                // passed. For example, color (0.2, 0.2, 0.2) with glossiness 0.8 gives (0.2, 0.2,
                // 0.2, 0.8).
                var specularFactor = new Vector4(
                    properties.specularColor.x, properties.specularColor.y, properties.specularColor.z, properties.glossiness);
                
                material.SetVector(StringTable.Text97(), specularFactor);

                if (textures.SpecularGlossiness != null)
                {
                    material.SetTexture(StringTable.Text98(), textures.SpecularGlossiness);
                    material.SetFloat(StringTable.Text99(), properties.specularGlossinessUvs);
                    material.SetVector(StringTable.Text100(), 
                        new Vector4
                        {
                            x = properties.specularGlossinessUvScale.x, 
                            y = properties.specularGlossinessUvScale.y, 
                            z = properties.specularGlossinessUvOffset.x, 
                            w = properties.specularGlossinessUvOffset.y
                        });
                }
            }

            // Only Mask writes a cutoff here. Other alpha modes leave the material's existing
            // cutoff untouched.
            if (properties.alphaMode == (byte)AlphaMode.Mask)
            {
                // alphaMode is a byte compared against the numeric value of AlphaMode.Mask, so the
                // field holds the enum's underlying number.
                material.SetFloat(StringTable.Text101(), properties.alphaCutoff);
            }
        }

        /// <summary>
        /// Fills a built-in metallic shader and guards most writes with HasProperty. When the
        /// shader lacks a property, it logs a warning built from StringTable.Text103(), the
        /// material name and a per-property suffix, so a mismatched shader produces warnings rather
        /// than silent misses. The alpha cutoff is written whatever alphaMode is, unlike on the
        /// pipeline path.
        /// </summary>
        private static void SetStandardMetallicMaterialProperties(Material material, MaterialTextures textures, XrgcMaterial properties, MaterialFlags flags)
        {
            if (properties == null)
                return;

            // Alpha Cutoff

            if (material.HasProperty(StringTable.Text102()))
            {
                material.SetFloat(StringTable.Text102(), properties.alphaCutoff);
            }
            else
            {
                Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text104());
            }

            // Albedo
            if (material.HasProperty(StringTable.Text74()))
            {
                // Albedo is built in linear form and converted with Color.gamma before writing.
                // That conversion changes r, g and b and leaves alpha as given.
                var albedoColor = 
                    new Color(properties.albedo.x, properties.albedo.y, properties.albedo.z, properties.albedo.w);
                material.SetColor(StringTable.Text74(), albedoColor.gamma);
            }
            else
            {
                Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text105());
            }

            // Albedo Tex
            // Albedo Tex Scale + Offset
            if (textures.BaseColor != null)
            {
                // One HasProperty check on the texture property covers both the texture and its
                // UV-set float. The float's own property is not checked separately.
                if (material.HasProperty(StringTable.Text106()))
                {
                    material.SetTexture(StringTable.Text106(), textures.BaseColor);
                    material.SetFloat(StringTable.Text107(), properties.albedoUvs);
                } 
                else
                {
                    Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text108());
                }

                // The scale/offset vector and the rotation vector share the check on the
                // scale/offset property, so if that property is missing, neither is written.
                if (material.HasProperty(StringTable.Text109()))
                {
                    material.SetVector(StringTable.Text109(),
                        new Vector4
                        {
                            x = properties.albedoUvScale.x,
                            y = properties.albedoUvScale.y,
                            z = properties.albedoUvOffset.x,
                            w = properties.albedoUvOffset.y
                        });
                    // GetUvRotation returns the sine and cosine of the angle, and they are stored
                    // as a Vector2 in that order. A rotation of 0 therefore writes (0, 1).
                    var (sinRot, cosRot) = 
                        GetUvRotation(properties.albedoUvRotation);
                    material.SetVector(StringTable.Text110(), 
                        new Vector2(sinRot, cosRot));
                }
                else
                {
                    Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text111());
                }
            }

            // Metal Gloss Map
            if (textures.MetalRoughness != null)
            {
                // Follows the same two-check pattern as the albedo texture: the texture and its UV
                // set under one guard, and the scale/offset and rotation under another.
                if (material.HasProperty(StringTable.Text112()))
                {
                    material.SetTexture(StringTable.Text112(), textures.MetalRoughness);
                    material.SetFloat(StringTable.Text113(), properties.metalRoughnessUvs);
                }
                else
                {
                    Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text114());
                }

                if (material.HasProperty(StringTable.Text115()))
                {
                    material.SetVector(StringTable.Text115(),
                        new Vector4
                        {
                            x = properties.metalRoughnessUvScale.x,
                            y = properties.metalRoughnessUvScale.y,
                            z = properties.metalRoughnessUvOffset.x,
                            w = properties.metalRoughnessUvOffset.y
                        });
                    var (sinRot, cosRot) =
                        GetUvRotation(properties.metalRoughnessUvRotation);
                    material.SetVector(StringTable.Text116(), 
                        new Vector2(sinRot, cosRot));
                }
                else
                {
                    Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text117());
                }
            }

            // Metallic
            if (material.HasProperty(StringTable.Text118()))
            {
                material.SetFloat(StringTable.Text118(), properties.metalness);
            }
            else
            {
                Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text119());
            }

            // Roughness
            if (material.HasProperty(StringTable.Text120()))
            {
                material.SetFloat(StringTable.Text120(), properties.roughness);
            }
            else
            {
                Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text121());
            }

            // Emission Tex + UVs
            if (textures.Emissive != null)
            {
                if (material.HasProperty(StringTable.Text122()))
                {
                    material.SetTexture(StringTable.Text122(), textures.Emissive);
                    material.SetFloat(StringTable.Text123(), properties.emissiveUvs);
                }
                else
                {
                    Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text124());
                }

                if (material.HasProperty(StringTable.Text125()))
                {
                    material.SetVector(StringTable.Text125(),
                        new Vector4
                        {
                            x = properties.emissiveUvScale.x,
                            y = properties.emissiveUvScale.y,
                            z = properties.emissiveUvOffset.x,
                            w = properties.emissiveUvOffset.y
                        });
                    var (sinRot, cosRot) =
                        GetUvRotation(properties.emissiveUvRotation);
                    material.SetVector(StringTable.Text126(), 
                        new Vector2(sinRot, cosRot));
                }
                else
                {
                    Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text127());
                }
            }

            // Emission Color
            if (material.HasProperty(StringTable.Text128()))
            {
                // The three-argument Color constructor gives alpha 1. Emission strength is written
                // separately right after this, outside any HasProperty check, so this color is not
                // premultiplied by strength on this path.
                var emissiveColor = 
                    new Color(properties.emissiveScale.x, properties.emissiveScale.y, properties.emissiveScale.z);
                material.SetColor(StringTable.Text128(), emissiveColor.gamma);
            }
            else
            {
                Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text129());
            }

            // Emission Strength
            material.SetFloat(StringTable.Text130(), properties.emissiveStrength);

            // Occlusion Map + UVs
            if (textures.Occlusion != null)
            {
                // Here the UV-set float is written before the texture, the reverse of the other
                // maps. Both writes sit under the check on the texture property.
                if (material.HasProperty(StringTable.Text131()))
                {
                    material.SetFloat(StringTable.Text132(), properties.occlusionUvs);
                    material.SetTexture(StringTable.Text131(), textures.Occlusion);
                }
                else
                {
                    Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text133());
                }

                if (material.HasProperty(StringTable.Text134()))
                {
                    material.SetVector(StringTable.Text134(),
                        new Vector4
                        {
                            x = properties.occlusionUvScale.x,
                            y = properties.occlusionUvScale.y,
                            z = properties.occlusionUvOffset.x,
                            w = properties.occlusionUvOffset.y
                        });
                    var (sinRot, cosRot) =
                        GetUvRotation(properties.occlusionUvRotation);
                    material.SetVector(StringTable.Text135(), 
                        new Vector2(sinRot, cosRot));
                }
                else
                {
                    Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text136());
                }

                // Occlusion strength is written only when an occlusion texture is bound.
                if (material.HasProperty(StringTable.Text137()))
                {
                    material.SetFloat(StringTable.Text137(), properties.occlusionScale);
                }
                else
                {
                    Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text138());
                }
            }

            // Normal Map + UVs
            if (textures.Normal != null)
            {
                if (material.HasProperty(StringTable.Text139()))
                {
                    material.SetTexture(StringTable.Text139(), textures.Normal);
                    material.SetFloat(StringTable.Text140(), properties.normalUvs);
                    // Only normalMapType 1 writes to this property, and it writes 1.0. Any other
                    // type leaves the property at whatever value the material already had instead
                    // of resetting it.
                    if (properties.normalMapType == 1)
                    {
                        material.SetFloat(StringTable.Text141(), 1.0f);
                    }
                }
                else
                {
                    Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text142());
                }

                if (material.HasProperty(StringTable.Text143()))
                {
                    material.SetVector(StringTable.Text143(),
                        new Vector4
                        {
                            x = properties.normalUvScale.x,
                            y = properties.normalUvScale.y,
                            z = properties.normalUvOffset.x,
                            w = properties.normalUvOffset.y
                        });
                    var (sinRot, cosRot) =
                        GetUvRotation(properties.normalUvRotation);
                    material.SetVector(StringTable.Text144(), 
                        new Vector2(sinRot, cosRot));
                }
                else
                {
                    Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text145());
                }

                // Normal Map Scale
                material.SetFloat(StringTable.Text146(), properties.normalScale);
            }
        }

        /// <summary>
        /// Mirrors the metallic setter for specular-glossiness data and reuses the same base color,
        /// texture and emission property names. It adds the specular texture, specular color and
        /// glossiness. Unlike the metallic setter, it writes the alpha cutoff without a HasProperty
        /// check, and the diffuse texture and its UVs take the slots the metallic setter uses for
        /// albedo.
        /// </summary>
        private static void SetSpecularMaterialProperties(Material material, MaterialTextures textures, XrgcMaterial properties, MaterialFlags flags)
        {
            if (properties == null)
                return;

            // Alpha Cutoff
            material.SetFloat(StringTable.Text102(), properties.alphaCutoff);

            // Diffuse Color
            if (material.HasProperty(StringTable.Text74()))
            {
                // Diffuse color keeps its own alpha and is gamma converted just like albedo, since
                // both end up in the same color property.
                var diffuseColor =
                    new Color(properties.diffuseColor.x, properties.diffuseColor.y, properties.diffuseColor.z, properties.diffuseColor.w);
                material.SetColor(StringTable.Text74(), diffuseColor.gamma);
            }
            else
            {
                Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text147());
            }

            // Diffuse Tex + Scale/Offset
            if (textures.Diffuse != null)
            {
                // The diffuse texture lands in the same texture property that BaseColor uses on
                // the metallic path, with the diffuse UV set, scale, offset and rotation.
                if (material.HasProperty(StringTable.Text106()))
                {
                    material.SetTexture(StringTable.Text106(), textures.Diffuse);
                    material.SetFloat(StringTable.Text107(), properties.diffuseUvs);
                }
                else
                {
                    Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text108());
                }

                if (material.HasProperty(StringTable.Text109()))
                {
                    material.SetVector(StringTable.Text109(),
                        new Vector4
                        {
                            x = properties.diffuseUvScale.x,
                            y = properties.diffuseUvScale.y,
                            z = properties.diffuseUvOffset.x,
                            w = properties.diffuseUvOffset.y
                        });
                    var (sinRot, cosRot) =
                        GetUvRotation(properties.diffuseUvRotation);
                    material.SetVector(StringTable.Text110(),
                        new Vector2(sinRot, cosRot));
                }
                else
                {
                    Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text111());
                }
            }

            // Specular Glossiness Tex + Scale/Offset
            if (textures.SpecularGlossiness != null)
            {
                // The specular-glossiness map uses its own texture, UV-set and scale/offset
                // properties, with the same two-guard layout as the diffuse map.
                if (material.HasProperty(StringTable.Text148()))
                {
                    material.SetTexture(StringTable.Text148(), textures.SpecularGlossiness);
                    material.SetFloat(StringTable.Text149(), properties.specularGlossinessUvs);
                }
                else
                {
                    Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text150());
                }

                if (material.HasProperty(StringTable.Text151()))
                {
                    material.SetVector(StringTable.Text151(),
                        new Vector4
                        {
                            x = properties.specularGlossinessUvScale.x,
                            y = properties.specularGlossinessUvScale.y,
                            z = properties.specularGlossinessUvOffset.x,
                            w = properties.specularGlossinessUvOffset.y
                        });
                    var (sinRot, cosRot) =
                        GetUvRotation(properties.specularGlossinessUvRotation);
                    material.SetVector(StringTable.Text152(),
                        new Vector2(sinRot, cosRot));
                }
                else
                {
                    Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text153());
                }
            }

            // Specular Color
            if (material.HasProperty(StringTable.Text154()))
            {
                // Built with three arguments, so alpha is 1. Glossiness goes to its own float
                // below rather than into this alpha.
                var specularColor =
                    new Color(properties.specularColor.x, properties.specularColor.y, properties.specularColor.z);
                material.SetColor(StringTable.Text154(), specularColor);
            }
            else
            {
                Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text155());
            }

            // Glossiness
            if (material.HasProperty(StringTable.Text156()))
            {
                material.SetFloat(StringTable.Text156(), properties.glossiness);
            }
            else
            {
                Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text157());
            }

            // Emission Tex + UVs
            if (textures.Emissive != null)
            {
                if (material.HasProperty(StringTable.Text122()))
                {
                    material.SetTexture(StringTable.Text122(), textures.Emissive);
                    material.SetFloat(StringTable.Text123(), properties.emissiveUvs);
                }
                else
                {
                    Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text124());
                }

                if (material.HasProperty(StringTable.Text125()))
                {
                    material.SetVector(StringTable.Text125(),
                        new Vector4
                        {
                            x = properties.emissiveUvScale.x,
                            y = properties.emissiveUvScale.y,
                            z = properties.emissiveUvOffset.x,
                            w = properties.emissiveUvOffset.y
                        });
                    var (sinRot, cosRot) =
                        GetUvRotation(properties.emissiveUvRotation);
                    material.SetVector(StringTable.Text126(),
                        new Vector2(sinRot, cosRot));
                }
                else
                {
                    Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text127());
                }
            }

            // Emission Strength
            material.SetFloat(StringTable.Text130(), properties.emissiveStrength);

            // Emission Color
            if (material.HasProperty(StringTable.Text128()))
            {
                // Emission strength has already been written just above, without a guard. Here
                // only the color is set, with alpha 1 from the three-argument constructor.
                var emissiveColor =
                    new Color(properties.emissiveScale.x, properties.emissiveScale.y, properties.emissiveScale.z);
                material.SetColor(StringTable.Text128(), emissiveColor.gamma);
            }
            else
            {
                Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text129());
            }

            // Occlusion Map + UVs
            if (textures.Occlusion != null)
            {
                if (material.HasProperty(StringTable.Text131()))
                {
                    material.SetFloat(StringTable.Text132(), properties.occlusionUvs);
                    material.SetTexture(StringTable.Text131(), textures.Occlusion);
                }
                else
                {
                    Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text133());
                }

                if (material.HasProperty(StringTable.Text134()))
                {
                    material.SetVector(StringTable.Text134(),
                        new Vector4
                        {
                            x = properties.occlusionUvScale.x,
                            y = properties.occlusionUvScale.y,
                            z = properties.occlusionUvOffset.x,
                            w = properties.occlusionUvOffset.y
                        });
                    var (sinRot, cosRot) =
                        GetUvRotation(properties.occlusionUvRotation);
                    material.SetVector(StringTable.Text135(),
                        new Vector2(sinRot, cosRot));
                }
                else
                {
                    Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text136());
                }

                if (material.HasProperty(StringTable.Text137()))
                {
                    material.SetFloat(StringTable.Text137(), properties.occlusionScale);
                }
                else
                {
                    Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text138());
                }
            }

            // Normal Map + UVs
            if (textures.Normal != null)
            {
                if (material.HasProperty(StringTable.Text139()))
                {
                    material.SetTexture(StringTable.Text139(), textures.Normal);
                    material.SetFloat(StringTable.Text140(), properties.normalUvs);
                    // As on the metallic path, only type 1 writes 1.0 here. Other types leave the
                    // property unchanged.
                    if (properties.normalMapType == 1)
                    {
                        material.SetFloat(StringTable.Text141(), 1.0f);
                    }
                }
                else
                {
                    Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text142());
                }

                if (material.HasProperty(StringTable.Text143()))
                {
                    material.SetVector(StringTable.Text143(),
                        new Vector4
                        {
                            x = properties.normalUvScale.x,
                            y = properties.normalUvScale.y,
                            z = properties.normalUvOffset.x,
                            w = properties.normalUvOffset.y
                        });
                    var (sinRot, cosRot) =
                        GetUvRotation(properties.normalUvRotation);
                    material.SetVector(StringTable.Text144(),
                        new Vector2(sinRot, cosRot));
                }
                else
                {
                    Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text145());
                }

                // Normal Map Scale
                material.SetFloat(StringTable.Text146(), properties.normalScale);
            }
        }

        // NOTE: Untextured unlit materials where the RGB are all zeros will not render since they are assumed to be
        // transparent
        private static void SetUnlitMaterialProperties(Material material, MaterialTextures textures, XrgcMaterial properties, MaterialFlags flags)
        {
            // Unlit data gets only a color, an alpha cutoff and one color texture, with no
            // lighting maps. The cutoff, color and texture writes are unguarded; only the
            // scale/offset block checks HasProperty.
            if (properties == null)
                return;

            Color color;

            // The color source follows usePbrMR: albedo for metallic-roughness data, diffuseColor
            // otherwise. Either one is gamma converted before it is written.
            if (properties.usePbrMR)
            {
                color = new Color(
                    properties.albedo.x, properties.albedo.y, properties.albedo.z, properties.albedo.w);
            }
            else
            {
                color = new Color(
                    properties.diffuseColor.x, properties.diffuseColor.y, properties.diffuseColor.z, properties.diffuseColor.w);
            }

            material.SetFloat(StringTable.Text102(), properties.alphaCutoff);
            material.SetColor(StringTable.Text74(), color.gamma);

            // BaseColor takes priority, and each texture brings its own UV scale, offset and
            // rotation. No UV-set index is written on this path.
            if (textures.BaseColor != null)
            {
                material.SetTexture(StringTable.Text106(), textures.BaseColor);

                // If the scale/offset property is missing, a warning is logged, but the texture
                // above has already been bound with no transform applied.
                if (material.HasProperty(StringTable.Text109()))
                {
                    material.SetVector(StringTable.Text109(),
                        new Vector4
                        {
                            x = properties.albedoUvScale.x,
                            y = properties.albedoUvScale.y,
                            z = properties.albedoUvOffset.x,
                            w = properties.albedoUvOffset.y
                        });
                    var (sinRot, cosRot) =
                        GetUvRotation(properties.albedoUvRotation);
                    material.SetVector(StringTable.Text110(), 
                        new Vector2(sinRot, cosRot));
                }
                else
                {
                    Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text111());
                }
            }
            else if (textures.Diffuse != null)
            {
                // Reached only when BaseColor is null. The diffuse UV values are used so they
                // match the texture actually bound.
                material.SetTexture(StringTable.Text106(), textures.Diffuse);

                if (material.HasProperty(StringTable.Text109()))
                {
                    material.SetVector(StringTable.Text109(),
                        new Vector4
                        {
                            x = properties.diffuseUvScale.x,
                            y = properties.diffuseUvScale.y,
                            z = properties.diffuseUvOffset.x,
                            w = properties.diffuseUvOffset.y
                        });
                    var (sinRot, cosRot) =
                        GetUvRotation(properties.diffuseUvRotation);
                    material.SetVector(StringTable.Text110(), 
                        new Vector2(sinRot, cosRot));
                }
                else
                {
                    Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text111());
                }
            }
        }

        // NOTE: Unused: May be used for unified material property handling
        private static void SetUnifiedMaterialProperties(Material material, MaterialTextures textures, XrgcMaterial properties, MaterialFlags flags)
        {
            if (properties == null)
                return;

            if (textures.BaseColor != null)
            {
                // Albedo Tex
                material.SetTexture(StringTable.Text106(), textures.BaseColor);
            }
            else
            {
                // Albedo
                var albedoColor = new Color(properties.albedo.x, properties.albedo.y, properties.albedo.z, properties.albedo.w);
                material.SetColor(StringTable.Text74(), albedoColor.gamma);
            }

            if (textures.MetalRoughness != null)
            {
                // Metal Gloss Map
                material.SetTexture(StringTable.Text112(), textures.MetalRoughness);

                // Roughness
                material.SetFloat(StringTable.Text120(), properties.roughness);

                // Metallic
                material.SetFloat(StringTable.Text118(), properties.metalness);
            }
            else
            {
                // Metallic
                material.SetFloat(StringTable.Text118(), properties.metalness);

                // Roughness
                material.SetFloat(StringTable.Text120(), properties.roughness);
            }

            var emissiveColor = new Color(properties.emissiveScale.x, properties.emissiveScale.y, properties.emissiveScale.z);
            material.SetColor(StringTable.Text128(), emissiveColor.gamma);

            if (textures.Emissive != null)
            {
                // Emission Map
                material.SetTexture(StringTable.Text122(), textures.Emissive);
            }

            if (textures.Occlusion != null)
            {
                // Occlusion Map
                material.SetTexture(StringTable.Text131(), textures.Occlusion);
                material.SetFloat(StringTable.Text137(), properties.occlusionScale);
            }

            if (textures.Normal != null)
            {
                // Normal Map Scale
                material.SetFloat(StringTable.Text146(), properties.normalScale);

                // Normal Map
                material.SetTexture(StringTable.Text139(), textures.Normal);
            }

            if (Debug.isDebugBuild)
            {
                foreach (var kw in material.enabledKeywords)
                {
                    Debug.Log(kw);
                }
            }
        }

        // NOTE: Supports materials using texture scale/offset and shader keywords
        private static void SetLegacyStandardMaterialProperties(Material material, MaterialTextures textures, XrgcMaterial properties, MaterialFlags flags)
        {
            if (properties == null)
                return;

            // Alpha Cutoff/Test: Any fragments with an alpha value below this will be discarded when rendering.
            if (material.HasProperty(StringTable.Text158()))
            {
                material.SetFloat(StringTable.Text158(), properties.alphaCutoff);
            }
            else
            {
                Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text159());
            }

            // Albedo color: Flat color multiplied with the Albedo Texture
            if (material.HasProperty(StringTable.Text160()))
            {
                var albedoColor =
                    new Color(properties.albedo.x, properties.albedo.y, properties.albedo.z, properties.albedo.w);
                material.SetColor(StringTable.Text160(), albedoColor.gamma);
            }
            else
            {
                Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text161());
            }

            // Albedo Tex: Main color texture
            // Albedo Tex Scale + Offset
            if (textures.BaseColor != null)
            {
                if (material.HasProperty(StringTable.Text162()))
                {
                    material.SetTexture(StringTable.Text162(), textures.BaseColor);
                    material.SetTextureScale(StringTable.Text162(), 
                        new Vector2(properties.albedoUvScale.x, properties.albedoUvScale.y));
                    material.SetTextureOffset(StringTable.Text162(), 
                        new Vector2(properties.albedoUvOffset.x, properties.albedoUvOffset.y));
                }
                else
                {
                    Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text163());
                }
            }

            // Metal Gloss Map
            if (textures.MetalRoughness != null)
            {
                if (material.HasProperty(StringTable.Text164()))
                {
                    material.SetTexture(StringTable.Text164(), textures.MetalRoughness);
                    material.SetTextureScale(StringTable.Text164(), 
                        new Vector2(properties.metalRoughnessUvScale.x, properties.metalRoughnessUvScale.y));
                    material.SetTextureOffset(StringTable.Text164(), 
                        new Vector2(properties.metalRoughnessUvOffset.x, properties.metalRoughnessUvOffset.y));

                    material.EnableKeyword(StringTable.Text165());
                }
                else
                {
                    Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text166());
                }
            }
            else
            {
                if (material.HasProperty(StringTable.Text167()))
                {
                    material.SetFloat(StringTable.Text167(), properties.metalness);
                }
                else
                {
                    Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text168());
                }

                if (material.HasProperty(StringTable.Text169()))
                {
                    material.SetFloat(StringTable.Text169(), 1.0f - properties.roughness);
                }
                else
                {
                    Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text170());
                }
            }

            // Normal Map
            // Normal Scale
            if (textures.Normal != null)
            {
                if (material.HasProperty(StringTable.Text171()))
                {

                    material.SetTexture(StringTable.Text171(), textures.Normal);
                    material.SetTextureScale(StringTable.Text171(), 
                        new Vector2(properties.normalUvScale.x, properties.normalUvScale.y));
                    material.SetTextureOffset(StringTable.Text171(), 
                        new Vector2(properties.normalUvOffset.x, properties.normalUvOffset.y));
                    material.SetFloat(StringTable.Text172(), properties.normalScale);

                    material.EnableKeyword(StringTable.Text173());
                }
                else
                {
                    Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text174());
                }
            }
            else
            {
                material.DisableKeyword(StringTable.Text173());
            }

            // Emission Tex + UVs
            if (textures.Emissive != null)
            {
                if (material.HasProperty(StringTable.Text175()))
                {
                    material.SetTexture(StringTable.Text175(), textures.Emissive);
                    material.SetTextureScale(StringTable.Text175(), 
                        new Vector2(properties.emissiveUvScale.x, properties.emissiveUvScale.y));
                    material.SetTextureOffset(StringTable.Text175(), 
                        new Vector2(properties.emissiveUvOffset.x, properties.emissiveUvOffset.y));

                    material.EnableKeyword(StringTable.Text176());
                }
                else
                {
                    Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text177());
                }
            }
            else
            {
                material.DisableKeyword(StringTable.Text176());
            }

            // Emission Color
            if (material.HasProperty(StringTable.Text178()))
            {
                var emissiveColor =
                    new Color(properties.emissiveScale.x, properties.emissiveScale.y, properties.emissiveScale.z);
                material.SetColor(StringTable.Text178(), emissiveColor.gamma);
            }
            else
            {
                Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text179());
            }

            // Occlusion Map
            // Occlusion Map Scale
            if (textures.Occlusion != null)
            {
                if (material.HasProperty(StringTable.Text180()))
                {
                    material.SetTexture(StringTable.Text180(), textures.Occlusion);
                    material.SetTextureScale(StringTable.Text180(), 
                        new Vector2(properties.occlusionUvScale.x, properties.occlusionUvScale.y));
                    material.SetTextureOffset(StringTable.Text180(), 
                        new Vector2(properties.occlusionUvOffset.x, properties.occlusionUvOffset.y));

                    if (material.HasProperty(StringTable.Text90()))
                    {
                        material.SetFloat(StringTable.Text90(), properties.occlusionScale);
                    }

                    material.EnableKeyword(StringTable.Text181());
                }
                else
                {
                    Debug.LogWarning(StringTable.Text103() + material.name + StringTable.Text182());
                }
            }
            else
            {
                material.DisableKeyword(StringTable.Text181());
            }
        }

        /// <summary>
        /// Returns the sine and cosine of the angle, which Mathf treats as radians. For example, 0
        /// gives (0, 1) and π/2 gives about (1, 0).
        /// </summary>
        private static (float, float) GetUvRotation(float uvRotation)
        {
            return (UnityEngine.Mathf.Sin(uvRotation), UnityEngine.Mathf.Cos(uvRotation));
        }

        /// <summary>
        /// Writes the scalars and colors with no HasProperty checks or warnings, binds each
        /// optional texture only when it is non-null, and enables shader keywords for some of those
        /// textures and modes. Keywords are only enabled here, never disabled, so a material that
        /// already had one enabled keeps it even when the matching texture or mode is absent. Most
        /// colors force alpha to 1 before gamma conversion, while the albedo keeps its own alpha.
        /// </summary>
        private static void MtoonMaterialProperties(Material material, 
            MaterialTextures textures, 
            XrgcMaterial xrgcProperties, 
            MaterialFlags flags)
        {
            // A null description returns before any property or keyword is changed.
            if (xrgcProperties == null)
            {
                return;
            }

            // Diffuse color.
            material.SetColor(StringTable.Text160(), new Color(
                xrgcProperties.albedo.x, xrgcProperties.albedo.y, xrgcProperties.albedo.z, xrgcProperties.albedo.w).gamma);

            // Diffuse texture.
            if (textures.BaseColor != null)
            {
                // The base color texture enables no keyword, unlike the normal, shading shift,
                // emissive and rim multiply textures.
                material.SetTexture(StringTable.Text162(), textures.BaseColor);
            }

            // Shade color.
            material.SetColor(StringTable.Text183(), new Color(
                xrgcProperties.mtoonShadeColorFactor.x, xrgcProperties.mtoonShadeColorFactor.y, xrgcProperties.mtoonShadeColorFactor.z, 1.0f).gamma);

            // Additive layer texture.
            if (textures.ShadeMultiply != null)
            {
                material.SetTexture(StringTable.Text184(), textures.ShadeMultiply);
            }

            // Normal map.
            if (textures.Normal != null)
            {
                // Normal scale is written only alongside the normal texture, and the normal
                // keyword is enabled only when that texture is present.
                material.SetTexture(StringTable.Text171(), textures.Normal);
                material.SetFloat(StringTable.Text172(), xrgcProperties.normalScale);

                material.EnableKeyword(StringTable.Text173());
            }

            // Shading shift factor.
            material.SetFloat(StringTable.Text185(), xrgcProperties.mtoonShadingShiftFactor);

            // Shading shift texture.
            if (textures.ShadingShift != null)
            {
                // The shading shift scale below is written even when this texture is absent. Only
                // the texture and its keyword depend on it.
                material.SetTexture(StringTable.Text186(), textures.ShadingShift);
                material.EnableKeyword(StringTable.Text187());
            }

            // Shading shift texture scale.
            material.SetFloat(StringTable.Text188(), xrgcProperties.mtoonShadingShiftMapScale);

            // Shading toony factor.
            material.SetFloat(StringTable.Text189(), xrgcProperties.mtoonShadingToonyFactor);

            // Global illumination equalization factor.
            material.SetFloat(StringTable.Text190(), xrgcProperties.mtoonGiEqualizationFactor);

            // emissiveScale is multiplied by emissiveStrength before packing, and alpha is then
            // fixed at 1, so unlike the pipeline path, w does not carry the strength. For example,
            // scale (1, 0.5, 0) with strength 2 gives (2, 1, 0, 1) before gamma conversion.
            var emissiveFactor =
                xrgcProperties.emissiveScale * xrgcProperties.emissiveStrength;

            var emissiveFactor4 = new Color(
                emissiveFactor.x, emissiveFactor.y, emissiveFactor.z, 1.0f);
            material.SetColor(StringTable.Text178(), emissiveFactor4.gamma);
            
            // Emissive texture.
            if (textures.Emissive != null)
            {
                material.SetTexture(StringTable.Text175(), textures.Emissive);
                material.EnableKeyword(StringTable.Text191());
            }

            // Matcap factor.
            var matcapColor = new Color(
                xrgcProperties.mtoonMatcapFactor.x, xrgcProperties.mtoonMatcapFactor.y, xrgcProperties.mtoonMatcapFactor.z, 1.0f);
            // The matcap color is written whether or not a matcap texture is bound, and the matcap
            // texture enables no keyword.
            material.SetColor(StringTable.Text192(), matcapColor.gamma);

            // Matcap texture.
            if (textures.Matcap != null)
            {
                material.SetTexture(StringTable.Text193(), textures.Matcap);
            }

            // Rim color.
            var rimColor = new Color(
                xrgcProperties.mtoonParametricRimColorFactor.x, xrgcProperties.mtoonParametricRimColorFactor.y, xrgcProperties.mtoonParametricRimColorFactor.z, 1.0f);
            material.SetColor(StringTable.Text194(), rimColor.gamma);

            // Rim fresnelPower factor.
            material.SetFloat(StringTable.Text195(), xrgcProperties.mtoonParametricRimFresnelPowerFactor);

            // Rim lift factor.
            material.SetFloat(StringTable.Text196(), xrgcProperties.mtoonParametricRimLiftFactor);

            // Rim multiply texture.
            if (textures.RimMultiply != null)
            {
                // The rim multiply texture enables its keyword. The rim color, fresnel power and
                // lift factors above are written either way.
                material.SetTexture(StringTable.Text197(), textures.RimMultiply);
                material.EnableKeyword(StringTable.Text198());
            }

            // Rim lighting mix factor.
            material.SetFloat(StringTable.Text199(), xrgcProperties.mtoonRimLightingMixFactor);

            // Outline type.
            var outlineWidthMode = 0 /* "none" */;

            // The mode string is compared by exact, case-sensitive equality with two table
            // strings. A match on the first gives 1, a match on the second gives 2, and any other
            // value, including null, leaves 0.
            if (xrgcProperties.mtoonOutlineWidthMode == StringTable.Text200())
            {
                outlineWidthMode = 1;
            }
            else if (xrgcProperties.mtoonOutlineWidthMode == StringTable.Text201())
            {
                outlineWidthMode = 2;
            }

            // The integer mode is stored as a property, and the same value later decides which
            // outline keyword, if any, is enabled.
            material.SetInt(StringTable.Text202(), outlineWidthMode);
            material.SetFloat(StringTable.Text203(), xrgcProperties.mtoonOutlineWidthFactor);

            // Outline width texture.
            if (textures.OutlineWidthMultiply != null)
            {
                // The outline width texture is optional and enables no keyword. The outline
                // keyword depends only on the mode.
                material.SetTexture(StringTable.Text204(), textures.OutlineWidthMultiply);
            }

            // Outline color.
            var outlineColor = new Color(
                xrgcProperties.mtoonOutlineColorFactor.x, xrgcProperties.mtoonOutlineColorFactor.y, xrgcProperties.mtoonOutlineColorFactor.z, 1.0f);
            material.SetColor(StringTable.Text205(), outlineColor.gamma);

            // Outline lighting mix factor.
            material.SetFloat(StringTable.Text206(), xrgcProperties.mtoonOutlineLightingMixFactor);

            // Set the Outline keyword with our outline type
            if (outlineWidthMode == 1)
            {
                // Mode 0 enables neither outline keyword.
                material.EnableKeyword(StringTable.Text207());
            }
            else if (outlineWidthMode == 2)
            {
                material.EnableKeyword(StringTable.Text208());
            }

            // UV animation mask texture.
            if (textures.UvAnimationMask != null)
            {
                // Only the mask texture is optional here. The three speed factors below are always
                // written.
                material.SetTexture(StringTable.Text209(), textures.UvAnimationMask);
            }

            // UV scroll X speed.
            material.SetFloat(StringTable.Text210(), xrgcProperties.mtoonUvAnimationScrollXSpeedFactor);

            // UV scroll Y speed.
            material.SetFloat(StringTable.Text211(), xrgcProperties.mtoonUvAnimationScrollYSpeedFactor);

            // UV rotation speed.
            material.SetFloat(StringTable.Text212(), xrgcProperties.mtoonUvAnimationRotationSpeedFactor);

            // The z-write flag is stored here as an int and again as a float in the Blend case
            // below. The Mask and default cases write 1 to that second property whatever the flag
            // is.
            material.SetInt(StringTable.Text213(), xrgcProperties.mtoonTransparentWithZWrite ? 1 : 0);

            // The raw offset is also written as a property, but it is added to the render queue
            // only in the Blend and Mask cases.
            material.SetInt(StringTable.Text214(), xrgcProperties.mtoonRenderQueueOffsetNumber);

            // Cutoff.
            material.SetFloat(StringTable.Text158(), xrgcProperties.alphaCutoff);

            // Double sided.
            material.SetInt(StringTable.Text215(), xrgcProperties.doubleSided ? 1 : 0);

            // Cull mode.
            if (xrgcProperties.doubleSided == true)
            {
                // CullMode is cast to float because the cull property is set with SetFloat.
                // Double-sided turns culling off, and single-sided culls back faces.
                material.SetFloat(StringTable.Text216(), (float)UnityEngine.Rendering.CullMode.Off);
            }
            else
            {
                material.SetFloat(StringTable.Text216(), 
                    (float)UnityEngine.Rendering.CullMode.Back);
            }

            // Alpha mode.
            switch ((AlphaMode)xrgcProperties.alphaMode)
            {
            // Any alphaMode byte that is neither Blend nor Mask, including values outside the
            // enum, takes the default branch.
            case AlphaMode.Blend:
                // Blend writes 5 and 10 to the first two properties, where Mask and default write
                // 1 and 0. Blend is also the only case where the third property follows the
                // z-write flag.
                material.SetFloat(StringTable.Text217(), 5.0f);
                material.SetFloat(StringTable.Text218(), 10.0f);
                material.SetFloat(StringTable.Text219(), xrgcProperties.mtoonTransparentWithZWrite ? 1.0f : 0.0f);
                material.SetFloat(StringTable.Text220(), 0.0f);
                // The offset is added to a base of 3000. For example, an offset of -1 gives queue
                // 2999, and an offset of 2 gives 3002.
                material.renderQueue = 3000 + xrgcProperties.mtoonRenderQueueOffsetNumber;
                material.EnableKeyword(StringTable.Text221());
                break;

            case AlphaMode.Mask:
                material.SetFloat(StringTable.Text217(), 1.0f);
                material.SetFloat(StringTable.Text218(), 0.0f);
                material.SetFloat(StringTable.Text219(), 1.0f);
                material.SetFloat(StringTable.Text220(), 0.0f);
                // The same offset rule applies on a base of 2450. For example, an offset of 5
                // gives 2455.
                material.renderQueue = 2450 + xrgcProperties.mtoonRenderQueueOffsetNumber;
                material.EnableKeyword(StringTable.Text222());
                break;

            default:
                material.SetFloat(StringTable.Text217(), 1.0f);
                material.SetFloat(StringTable.Text218(), 0.0f);
                material.SetFloat(StringTable.Text219(), 1.0f);
                material.SetFloat(StringTable.Text220(), 0.0f);
                // The default branch ignores mtoonRenderQueueOffsetNumber for the queue and
                // enables no alpha keyword.
                material.renderQueue = -1; // use shader original value
                break;
            }
        }
    }
}

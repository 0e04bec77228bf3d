/*
 * Holds one material's complete set of shading settings as public fields with defaults, and has no
 * behavior of its own. The fields fall into groups, and each group pairs scalar or color factors
 * with an optional texture slot. A slot is described by a map field, a UV set field, a UV scale
 * and offset, and in some groups a rotation. Nothing here validates the fields or links them to
 * one another. A new instance starts from the initializers below, and callers assign and read the
 * fields directly.
 */
using UnityEngine;

namespace Valsafen
{
    /// <summary>
    /// A reference type with only public fields, so every holder of the same instance sees any
    /// change made through another holder.
    /// </summary>
    public class XrgcMaterial
    {
	    public bool unlit;
	    public bool doubleSided;
	    /// <summary>
	    /// alphaMode has no initializer and starts at 0. alphaCutoff starts at 0.5 whatever
	    /// alphaMode holds.
	    /// </summary>
	    public byte alphaMode;
	    public float alphaCutoff = 0.5f;

	    /// <summary>
	    /// The metal-roughness group and the diffuse-specular group below both exist on every
	    /// instance. Each group keeps its own defaults whatever this flag is set to.
	    /// </summary>
	    public bool usePbrMR = true;
	    public Vector4 albedo = new Vector4(1, 1, 1, 1);
	    /// <summary>
	    /// Map fields start at -1, which is below any non-negative index. UV set fields start at 0,
	    /// and UV transforms start at scale (1,1), offset (0,0) and rotation 0.
	    /// </summary>
	    public int albedoMap = -1;
	    public int albedoUvs;
	    public Vector2 albedoUvScale = new Vector2(1, 1);
	    public Vector2 albedoUvOffset = new Vector2(0, 0);
	    public float albedoUvRotation;
	    public float metalness = 1;
	    public float roughness = 1;
	    public int metalRoughnessMap = -1;
	    public int metalRoughnessUvs;
	    public Vector2 metalRoughnessUvScale = new Vector2(1, 1);
	    public Vector2 metalRoughnessUvOffset = new Vector2(0, 0);
	    public float metalRoughnessUvRotation;

	    public Vector4 diffuseColor = new Vector4(1, 1, 1, 1);
	    public int diffuseMap = -1;
	    public int diffuseUvs;
	    public Vector2 diffuseUvScale = new Vector2(1, 1);
	    public Vector2 diffuseUvOffset = new Vector2(0, 0);
	    public float diffuseUvRotation;
	    public Vector3 specularColor = new Vector3(1, 1, 1);
	    public float glossiness = 1;
	    public int specularGlossinessMap = -1;
	    public int specularGlossinessUvs;
	    public Vector2 specularGlossinessUvScale = new Vector2(1, 1);
	    public Vector2 specularGlossinessUvOffset = new Vector2(0, 0);
	    public float specularGlossinessUvRotation;

	    /// <summary>
	    /// normalMapType has no initializer and starts at 0.
	    /// </summary>
	    public float normalScale = 1;
	    public int normalMap = -1;
	    public int normalUvs;
	    public Vector2 normalUvScale = new Vector2(1, 1);
	    public Vector2 normalUvOffset = new Vector2(0, 0);
	    public float normalUvRotation;
	    public int normalMapType;

	    public float occlusionScale = 1;
	    public int occlusionMap = -1;
	    public int occlusionUvs;
	    public Vector2 occlusionUvScale = new Vector2(1, 1);
	    public Vector2 occlusionUvOffset = new Vector2(0, 0);
	    public float occlusionUvRotation;

	    /// <summary>
	    /// Unlike the other color factors, which start at 1, the emissive factor starts at (0,0,0).
	    /// emissiveStrength starts at 1 independently of it.
	    /// </summary>
	    public Vector3 emissiveScale = new Vector3(0, 0, 0);
	    public int emissiveMap = -1;
	    public int emissiveUvs;
	    public Vector2 emissiveUvScale = new Vector2(1, 1);
	    public Vector2 emissiveUvOffset = new Vector2(0, 0);
	    public float emissiveUvRotation;
	    public float emissiveStrength = 1;

	    /// <summary>
	    /// The light-map group has no rotation field. lightMapRGBM starts false.
	    /// </summary>
	    public int lightMap = -1;
	    public Vector2 lightUvScale = new Vector2(1, 1);
	    public Vector2 lightUvOffset = new Vector2(0, 0);
	    public int lightUvs;
	    public bool lightMapRGBM;

	    /// <summary>
	    /// Fields with no initializer, such as ior, transmission, thickness, attenuationDistance,
	    /// clearcoat and sheenRoughness, start at 0.
	    /// </summary>
	    public float ior;

	    /// <summary>
	    /// Each use flag starts false, but its group's factors and slots hold their defaults
	    /// regardless.
	    /// </summary>
	    public bool useTransmission;
	    public float transmission;
	    public int transmissionMap = -1;
	    public Vector2 transmissionMapUvScale = new Vector2(1, 1);
	    public Vector2 transmissionMapUvOffset = new Vector2(0, 0);
	    public int transmissionUvs;

	    public bool useVolume;
	    public float thickness;
	    public int thicknessMap = -1;
	    public Vector2 thicknessMapUvScale = new Vector2(1, 1);
	    public Vector2 thicknessMapUvOffset = new Vector2(0, 0);
	    public int thicknessUvs;
	    public float attenuationDistance;
	    public Vector3 attenuationColor = new Vector3(0, 0, 0);

	    public float clearcoat;
	    public int clearcoatMap = -1;
	    public Vector2 clearcoatUvScale = new Vector2(1, 1);
	    public Vector2 clearcoatUvOffset = new Vector2(0, 0);
	    public int clearcoatUvs;
	    public float clearcoatRoughness;
	    public int clearcoatRoughnessMap = -1;
	    public Vector2 clearcoatRoughnessUvScale = new Vector2(1, 1);
	    public Vector2 clearcoatRoughnessUvOffset = new Vector2(0, 0);
	    public int clearcoatRoughnessUvs;
	    public int clearcoatNormalMap = -1;
	    /// <summary>
	    /// The clearcoat normal slot spells its transform fields with capital UV, unlike the Uv
	    /// spelling of the other groups.
	    /// </summary>
	    public Vector2 clearcoatNormalMapUVScale = new Vector2(1, 1);
	    public Vector2 clearcoatNormalMapUVOffset = new Vector2(0, 0);
	    public float clearcoatNormalScale = 1;
	    public int clearcoatNormalUvs;

	    public bool useSpecular;
	    /// <summary>
	    /// specular starts at 1 even though useSpecular starts false.
	    /// </summary>
	    public float specular = 1;
	    public int specularMap = -1;
	    public Vector2 specularUvScale = new Vector2(1, 1);
	    public Vector2 specularUvOffset = new Vector2(0, 0);
	    public int specularUvs;
	    /// <summary>
	    /// The specular color slot has a UV set, scale and offset but no map field of its own.
	    /// </summary>
	    public Vector2 specularColorUvScale = new Vector2(1, 1);
	    public Vector2 specularColorUvOffset = new Vector2(0, 0);
	    public int specularColorUvs;
	    public float dispersion;

	    public bool useSheen;
	    public Vector3 sheenColorFactor = new Vector3(1, 1, 1);
	    public int sheenMap = -1;
	    public Vector2 sheenUvScale = new Vector2(1, 1);
	    public Vector2 sheenUvOffset = new Vector2(0, 0);
	    public int sheenUvs;
	    public float sheenRoughness;
	    public int sheenRoughnessMap = -1;
	    public Vector2 sheenRoughnessUvScale = new Vector2(1, 1);
	    public Vector2 sheenRoughnessUvOffset = new Vector2(0, 0);
	    public int sheenRoughnessUvs;

	    public bool useMtoon;
	    public Vector3 mtoonShadeColorFactor = new Vector3(0, 0, 0);
	    public int mtoonShadeMultiplyMap = -1;
	    /// <summary>
	    /// MToon UV set fields start at -1, unlike the other UV set fields, which start at 0.
	    /// </summary>
	    public int mtoonShadeMultiplyMapUvs = -1;
	    public Vector2 mtoonShadeMultiplyMapUvScale = new Vector2(1, 1);
	    public Vector2 mtoonShadeMultiplyMapUvOffset = new Vector2(0, 0);
	    public float mtoonShadingShiftFactor = 0.0f;
	    public int mtoonShadingShiftMap = -1;
	    public int mtoonShadingShiftMapUvs = -1;
	    public Vector2 mtoonShadingShiftMapUvScale = new Vector2(1, 1);
	    public Vector2 mtoonShadingShiftMapUvOffset = new Vector2(0, 0);
	    /// <summary>
	    /// The shading-shift map has its own scale factor, starting at 1.
	    /// </summary>
	    public float mtoonShadingShiftMapScale = 1;
	    public float mtoonShadingToonyFactor = 0.9f;
	    public float mtoonGiEqualizationFactor = 0.9f;
	    public Vector3 mtoonMatcapFactor = new Vector3(1, 1, 1);
	    public int mtoonMatcapMap = -1;
	    public int mtoonMatcapMapUvs = -1;
	    public Vector2 mtoonMatcapMapUvScale = new Vector2(1, 1);
	    public Vector2 mtoonMatcapMapUvOffset = new Vector2(0, 0);
	    public Vector3 mtoonParametricRimColorFactor = new Vector3(0, 0, 0);
	    public float mtoonParametricRimFresnelPowerFactor = 5.0f;
	    public float mtoonParametricRimLiftFactor = 0.0f;
	    public int mtoonRimMultiplyMap = -1;
	    public int mtoonRimMultiplyMapUvs = -1;
	    public Vector2 mtoonRimMultiplyMapUvScale = new Vector2(1, 1);
	    public Vector2 mtoonRimMultiplyMapUvOffset = new Vector2(0, 0);
	    public float mtoonRimLightingMixFactor = 1;
	    /// <summary>
	    /// A field initializer, so this call runs once for every construction, and each instance
	    /// stores the string it returns at that moment.
	    /// </summary>
	    public string mtoonOutlineWidthMode = Strings.StringTable.Text538();
	    public float mtoonOutlineWidthFactor = 0.0f;
	    public int mtoonOutlineWidthMultiplyMap = -1;
	    public int mtoonOutlineWidthMultiplyMapUvs = -1;
	    public Vector2 mtoonOutlineWidthMultiplyMapUvScale = new Vector2(1, 1);
	    public Vector2 mtoonOutlineWidthMultiplyMapUvOffset = new Vector2(0, 0);
	    public Vector3 mtoonOutlineColorFactor = new Vector3(0, 0, 0);
	    public float mtoonOutlineLightingMixFactor = 1;
	    /// <summary>
	    /// The scroll and rotation speeds start at 0, so a new instance carries no UV animation
	    /// values.
	    /// </summary>
	    public float mtoonUvAnimationScrollXSpeedFactor = 0.0f;
	    public float mtoonUvAnimationScrollYSpeedFactor = 0.0f;
	    public float mtoonUvAnimationRotationSpeedFactor = 0.0f;
	    public int mtoonUvAnimationMaskMap = -1;
	    public int mtoonUvAnimationMaskMapUvs = -1;
	    public Vector2 mtoonUvAnimationMaskMapUvScale = new Vector2(1, 1);
	    public Vector2 mtoonUvAnimationMaskMapUvOffset = new Vector2(0, 0);
	    public bool mtoonTransparentWithZWrite;
	    /// <summary>
	    /// The render queue offset has no initializer and starts at 0.
	    /// </summary>
	    public int mtoonRenderQueueOffsetNumber;
    }
}

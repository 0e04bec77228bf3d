using System.Collections.Generic;
using App.Materials;
using UnityEngine;

namespace ModelFormat
{
	// Contains all geometry data for a specific area and surface, as well as material information.
	[ByteValue(1), Bytes(0)]
	internal class MeshData
	{
		public Valsafen.XrgcMaterial Material;

		internal Vector3[] Vertices;

		internal Vector3[] Normals;

		internal int[] Triangles;

		/// <summary>
		/// One Vector2 array per UV channel.
		/// </summary>
		internal List<Vector2[]> UvChannels;

		internal Color[] Colors;

		/// <summary>
		/// Each Unity BoneWeight holds up to four bone indices with their weights.
		/// </summary>
		internal List<BoneWeight> BoneWeights;

		/// <summary>
		/// Morph targets: one MeshPart per blend shape, each with one frame.
		/// </summary>
		internal List<MeshPart> BlendShapes;

		internal Valsafen.BoundingBox Bounds;
	}
}

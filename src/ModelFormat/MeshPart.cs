using UnityEngine;

namespace ModelFormat
{
	/// <summary>
	/// One morph target of a mesh, read from the MorphTargets chunk: a position offset for every
	/// vertex and, when the chunk carries them, a normal offset for every vertex. It becomes one
	/// blend shape with a single frame at weight 100.
	/// </summary>
	internal class MeshPart
	{
		/// <summary>
		/// The name stored with the target, or null when the chunk gives none.
		/// </summary>
		internal string Name;

		internal Vector3[] Positions;

		/// <summary>
		/// Null when the target has no normals.
		/// </summary>
		internal Vector3[] Normals;
	}
}

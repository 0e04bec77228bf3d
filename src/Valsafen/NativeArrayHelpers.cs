/*
 * Attaches debug safety handles to NativeArray values, and releases them, through reflection on
 * two types found by name at startup. The static constructor caches their methods and enables the
 * feature only if both types resolve and the assign and create methods exist. TryRegisterArray and
 * CreateArrayCookie create a handle and stamp it into the array. CreateArrayCookie also returns
 * the handle as a PinnedHandle, whose Dispose calls ReleaseCookie. Every entry point does nothing
 * outside the editor and debug builds, and reflection exceptions are caught.
 */
using System;
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;

namespace Valsafen
{
    internal static class NativeArrayHelpers
    {
	    /// <summary>
	    /// Empty holds a null handle, so HasHandle is false and Dispose does nothing for it.
	    /// </summary>
	    internal struct PinnedHandle : IDisposable
	    {
	        internal readonly object Handle;
	        private bool _disposed;

	        internal PinnedHandle(object handle) { Handle = handle; _disposed = false; }
	        public bool HasHandle => Handle != null && !_disposed;
	        public void Dispose()
	        {
	            if (_disposed || Handle == null) return;
	            NativeArrayHelpers.ReleaseCookie(in this);
	            _disposed = true;
	        }

	        public static readonly PinnedHandle Empty = new (default);
	    }

	    private static readonly System.Reflection.MethodInfo assignMethod;
	
	    private static readonly System.Reflection.MethodInfo createMethod;
	
	    private static readonly System.Reflection.MethodInfo destroyMethod;
	
	    /// <summary>
	    /// Holds one closed generic assign method per element type. It is built on first use and
	    /// can be read from several threads.
	    /// </summary>
	    private static readonly System.Collections.Concurrent.ConcurrentDictionary<System.Type, System.Reflection.MethodInfo> genericMethodCache = new();
	
	    private static readonly System.Type arrayHelperType;
	    private static readonly System.Reflection.MethodInfo createHandleMethod;
	
	    private static readonly System.Type sentinelType;
	    private static readonly System.Reflection.MethodInfo probeMethod;
	
	    private static readonly System.Reflection.MethodInfo checkMethod;

	    private static readonly System.Reflection.MethodInfo releaseMethod;

        private static readonly bool CAN_USE_NATIVEARRAY_REFLECTION;



    /// <summary>
    /// Only the assign and create methods are required. The other methods may be null, and each
    /// caller checks its own. A lookup that throws disables the feature.
    /// </summary>
    static NativeArrayHelpers()
    {

        arrayHelperType = FindTypeAnywhere(Strings.StringTable.Text228());

        sentinelType = FindTypeAnywhere(Strings.StringTable.Text229());

        if (arrayHelperType == null || sentinelType == null)
        {
            CAN_USE_NATIVEARRAY_REFLECTION = false;
            return;
        }

        try
        {
            assignMethod = arrayHelperType.GetMethod(Strings.StringTable.Text230(), System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            createMethod = sentinelType.GetMethod(Strings.StringTable.Text231(), System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            createHandleMethod = sentinelType.GetMethod(Strings.StringTable.Text232(), System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, System.Type.EmptyTypes, null);
            destroyMethod = sentinelType.GetMethod(Strings.StringTable.Text233(), System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            releaseMethod = sentinelType.GetMethod(Strings.StringTable.Text234(), System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            checkMethod = sentinelType.GetMethod(Strings.StringTable.Text235(), System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            probeMethod = sentinelType.GetMethod(Strings.StringTable.Text236(), System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);

            CAN_USE_NATIVEARRAY_REFLECTION = assignMethod != null && createMethod != null;
        }
        catch
        {
            CAN_USE_NATIVEARRAY_REFLECTION = false;
        }
    }

    /// <summary>
    /// Tries the name joined to each of four qualifiers through Type.GetType, then searches every
    /// loaded assembly. The first match is returned, or null if none is found.
    /// </summary>
    private static System.Type FindTypeAnywhere(string fqName)
    {
        // First hit wins
        var tries = new[]
        {
            Strings.StringTable.Text223(),
            Strings.StringTable.Text224(),
            Strings.StringTable.Text225(),
            Strings.StringTable.Text226()
        };

        for (int i = 0; i < tries.Length; i++)
        {
            var t = System.Type.GetType(fqName + Strings.StringTable.Text227() + tries[i], throwOnError: false);
            if (t != null) return t;
        }

        var asms = System.AppDomain.CurrentDomain.GetAssemblies();
        for (int i = 0; i < asms.Length; i++)
        {
            var t = asms[i].GetType(fqName, throwOnError: false);
            if (t != null) return t;
        }

        return null;
    }



    /// <summary>
    /// Uses the parameterless create-handle overload. Any failure returns Empty, which the caller
    /// can still dispose safely.
    /// </summary>
    internal static PinnedHandle CreateArrayCookie<T>(ref NativeArray<T> nativeArray) where T : struct
    {
        // --- Only in editor / debug ---
        if (!UnityEngine.Application.isEditor && !UnityEngine.Debug.isDebugBuild)
            return PinnedHandle.Empty;

        if (!CAN_USE_NATIVEARRAY_REFLECTION || createHandleMethod == null)
            return PinnedHandle.Empty;

        try
        {
            object boxedHandle = createHandleMethod.Invoke(null, null);
            assignSentinelPointerReflection<T>(ref nativeArray, boxedHandle);

            return new PinnedHandle(boxedHandle);
        }
        catch
        {
            return PinnedHandle.Empty;
        }
    }
    

    // genericized helper that stamps the right NativeArray<T> version
    private static void assignSentinelPointerReflection<T>(ref NativeArray<T> nativeArray, object boxedHandle) where T : struct
    {
        // Invoke writes the by-ref argument back into the args array. The array is therefore read
        // back from args[0], because the boxed copy was the one changed.
        var gm = genericMethodCache.GetOrAdd( typeof(T),
            static t => assignMethod.MakeGenericMethod(t));

        var args = new object[] { nativeArray, boxedHandle };
        gm.Invoke(null, args);
        nativeArray = (NativeArray<T>)args[0];
    }

    /// <summary>
    /// Registers safety tracking on the given NativeArray (modified in place).
    /// </summary>
    /// <returns>True if the registration succeeded; false otherwise.</returns>
    internal static bool TryRegisterArray<T>( ref NativeArray<T> nativeArray ) where T : struct
    {
		// --- Only in editor / debug ---
		if (!UnityEngine.Application.isEditor && !UnityEngine.Debug.isDebugBuild)
	        return false;
	
	    if (!CAN_USE_NATIVEARRAY_REFLECTION || createMethod == null)
	        return false;
	
	    try
	    {
	        // Only a success flag is returned; unlike CreateArrayCookie, no handle comes back for
	        // release.
	        object boxedHandle = createMethod.Invoke(null, null);
	        assignSentinelPointerReflection<T>(ref nativeArray, boxedHandle);
			return true;
	    }
	    catch
	    {
	        return false;
	    }
	}



    /// <summary>
    /// If the probe returns true, nothing is done. If a check method exists, destroy runs only when
    /// the check returns false. Otherwise release and then destroy run, or destroy alone.
    /// Exceptions are ignored.
    /// </summary>
    internal static void ReleaseCookie(in PinnedHandle cookie)
    {
		// --- Only in editor / debug ---
		if (!UnityEngine.Application.isEditor && !UnityEngine.Debug.isDebugBuild)
        	return;

        if (!CAN_USE_NATIVEARRAY_REFLECTION || destroyMethod == null)
            return;

        if (!cookie.HasHandle)
            return;

        try
        {
            if (probeMethod != null && (bool)probeMethod.Invoke(null, new object[]{cookie.Handle}))
                return;

            if (checkMethod != null)
            {
                bool handled = (bool)checkMethod.Invoke(null, new object[]{cookie.Handle});
                if (!handled) destroyMethod.Invoke(null, new object[] {cookie.Handle});
            }
            else if (releaseMethod != null)
            {
                releaseMethod.Invoke(null, new object[]{cookie.Handle});
                destroyMethod.Invoke(null, new object[]{cookie.Handle});
            }
            else
            {
                destroyMethod.Invoke(null, new object[]{cookie.Handle});
            }
        }
        catch
        {
        }
    }

	/// <summary>
	/// A null pointer or zero length gives a default array. With Allocator.None the array does not
	/// own the memory, so data must outlive it.
	/// </summary>
	internal static unsafe NativeArray<T> WrapExistingData<T>( T* data, int len) where T : unmanaged
	{
	    if ((nint)data == 0 || len == 0)  return default;

	    var array = NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<T>(data, len, Allocator.None);
	
	    TryRegisterArray(ref array);
	
	    return array;
	}
    }
}

/// <summary>
/// What Unity build this is, from the build's defines.
/// </summary>
public static class Platform {
#if UNITY_STANDALONE_WIN
    public static readonly bool IsUnityStandaloneWin = true;
#else
    public static readonly bool IsUnityStandaloneWin = false;
#endif
#if UNITY_EDITOR
    public static readonly bool IsUnityEditor = true;
#else
    public static readonly bool IsUnityEditor = false;
#endif
#if UNITY_ANDROID
    public static readonly bool IsUnityAndroid = true;
#else
    public static readonly bool IsUnityAndroid = false;
#endif
#if UNITY_METRO
    public static readonly bool IsUnityMetro = true;
#else
    public static readonly bool IsUnityMetro = false;
#endif
#if UNITY_WP8
    public static readonly bool IsUnityWP8 = true;
#else
    public static readonly bool IsUnityWP8 = false;
#endif
}

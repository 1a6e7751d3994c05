// Stand-in for the phone: its platform services (preferences, secure storage, file system,
// connectivity, camera, share). Plain net10.0 has no public setter for them, so the device puts
// them in place through the internal SetDefault/SetCurrent of each facade.
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Media;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace VELVELIA.Device;

internal static class Essentials
{
    public static void Install(Type facade, string setter, object implementation) =>
        facade.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, [implementation]);
}

/// <summary>Strings kept in a JSON file in the data folder, written on every change.</summary>
internal sealed class FileStore(string path)
{
    readonly Dictionary<string, string> _values = File.Exists(path)
        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new() : new();

    public string? Get(string key) { lock (_values) return _values.GetValueOrDefault(key); }
    public void Set(string key, string? value) => Change(v => { if (value == null) v.Remove(key); else v[key] = value; });
    public void RemoveWhere(Func<string, bool> match) => Change(v => { foreach (var k in v.Keys.Where(match).ToList()) v.Remove(k); });

    void Change(Action<Dictionary<string, string>> change)
    {
        lock (_values) { change(_values); File.WriteAllText(path, JsonSerializer.Serialize(_values)); }
    }
}

internal sealed class DevicePreferences(FileStore store) : IPreferences
{
    static string Key(string key, string? sharedName) => $"{sharedName}|{key}";
    public bool ContainsKey(string key, string? sharedName = null) => store.Get(Key(key, sharedName)) != null;
    public void Remove(string key, string? sharedName = null) => store.Set(Key(key, sharedName), null);
    public void Clear(string? sharedName = null) => store.RemoveWhere(k => k.StartsWith($"{sharedName}|", StringComparison.Ordinal));

    public void Set<T>(string key, T value, string? sharedName = null) => store.Set(Key(key, sharedName), value switch
    {
        DateTime d => d.ToBinary().ToString(CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(f is DateTimeOffset ? "O" : null, CultureInfo.InvariantCulture),
        _ => value?.ToString(),
    });

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        var text = store.Get(Key(key, sharedName));
        var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        return text == null ? defaultValue : (T)(type == typeof(DateTime) ? DateTime.FromBinary(long.Parse(text, CultureInfo.InvariantCulture))
            : type == typeof(DateTimeOffset) ? DateTimeOffset.Parse(text, CultureInfo.InvariantCulture)
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture));
    }
}

internal sealed class DeviceSecureStorage(FileStore store) : ISecureStorage
{
    /// <summary>
    /// Values are kept as plain text in secure-storage.json in the data folder, while MAUI's
    /// SecureStorage on a phone encrypts them through the Keychain or Android Keystore.
    /// </summary>
    public Task<string?> GetAsync(string key) => Task.FromResult(store.Get(key));
    public Task SetAsync(string key, string value) { store.Set(key, value ?? throw new ArgumentNullException(nameof(value))); return Task.CompletedTask; }
    public bool Remove(string key) { var had = store.Get(key) != null; store.Set(key, null); return had; }
    public void RemoveAll() => store.RemoveWhere(_ => true);
}

/// <summary>AppData and Cache folders in the data folder; the app package's raw assets beside the device.</summary>
internal sealed class DeviceFileSystem(string appData, string cache, string package) : IFileSystem
{
    public string CacheDirectory => cache;
    public string AppDataDirectory => appData;
    string InPackage(string name) => Path.Combine(package, name.Replace('\\', '/'));
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(InPackage(filename)));
    public Task<Stream> OpenAppPackageFileAsync(string filename) => File.Exists(InPackage(filename))
        ? Task.FromResult<Stream>(File.OpenRead(InPackage(filename)))
        : throw new FileNotFoundException($"No file '{filename}' in the app package.", filename);
}

internal sealed class DeviceConnectivity : IConnectivity
{
    public NetworkAccess NetworkAccess { get; private set; } = NetworkAccess.Internet;
    /// <summary>
    /// The profile is always WiFi while online, and the state changes only through Set from the
    /// offline and online commands, whereas MAUI's Connectivity reports the phone's real network
    /// and profiles.
    /// </summary>
    public IEnumerable<ConnectionProfile> ConnectionProfiles => NetworkAccess == NetworkAccess.Internet ? [ConnectionProfile.WiFi] : [];
    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged;

    public void Set(bool online)
    {
        var access = online ? NetworkAccess.Internet : NetworkAccess.None;
        if (access == NetworkAccess) return;
        NetworkAccess = access;
        ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs(NetworkAccess, ConnectionProfiles));
    }
}

/// <summary>The camera takes a copy, in the cache folder, of the file named by `camera path`; without one the user cancels.</summary>
internal sealed class DeviceCamera(string cache) : IMediaPicker
{
    public string? PhotoFile { get; set; }
    /// <summary>
    /// Always true here, while MAUI reports whether the phone actually has a camera.
    /// </summary>
    public bool IsCaptureSupported => true;

    public Task<FileResult?> CapturePhotoAsync(MediaPickerOptions? options = null)
    {
        if (PhotoFile == null) return Task.FromResult<FileResult?>(null);
        var copy = Path.Combine(cache, $"IMG_{DateTime.Now:yyyyMMdd_HHmmssfff}{Path.GetExtension(PhotoFile)}");
        File.Copy(PhotoFile, copy, true);
        return Task.FromResult<FileResult?>(LocalFile.Create(copy));
    }

    /// <summary>
    /// No gallery opens here: picking a photo gives a copy of the same camera file that capture
    /// does, or null without one.
    /// </summary>
    public Task<FileResult?> PickPhotoAsync(MediaPickerOptions? options = null) => CapturePhotoAsync(options);
    public async Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions? options = null) => await CapturePhotoAsync(options) is { } photo ? [photo] : [];
    /// <summary>
    /// Video picking and capture always give no result here, while on a phone the user chooses or
    /// records a video.
    /// </summary>
    public Task<FileResult?> PickVideoAsync(MediaPickerOptions? options = null) => Task.FromResult<FileResult?>(null);
    public Task<List<FileResult>> PickVideosAsync(MediaPickerOptions? options = null) => Task.FromResult(new List<FileResult>());
    public Task<FileResult?> CaptureVideoAsync(MediaPickerOptions? options = null) => Task.FromResult<FileResult?>(null);
}

/// <summary>
/// A FileResult that OpenReadAsync reads from disk. On plain net10.0 FileResult opens nothing (its
/// internal PlatformOpenReadAsync throws), so a subclass overriding that method is emitted once.
/// </summary>
internal static class LocalFile
{
    static readonly Lazy<Type> PhoneFile = new(Emit);

    public static FileResult Create(string path) => (FileResult)Activator.CreateInstance(PhoneFile.Value, path,
        Path.GetExtension(path).ToLowerInvariant() switch { ".jpg" or ".jpeg" => "image/jpeg", ".png" => "image/png", _ => "application/octet-stream" })!;

    public static Task<Stream> Open(string path) => Task.FromResult<Stream>(File.OpenRead(path));

    static Type Emit()
    {
        var assembly = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("PhoneFiles"), AssemblyBuilderAccess.Run);
        foreach (var friend in new[] { typeof(FileBase).Assembly, typeof(LocalFile).Assembly })
            assembly.SetCustomAttribute(new CustomAttributeBuilder(
                typeof(System.Runtime.CompilerServices.IgnoresAccessChecksToAttribute).GetConstructor([typeof(string)])!, [friend.GetName().Name!]));
        var type = assembly.DefineDynamicModule("PhoneFiles").DefineType("PhoneFile", TypeAttributes.Public | TypeAttributes.Sealed, typeof(FileResult));
        var il = type.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, [typeof(string), typeof(string)]).GetILGenerator();
        il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldarg_1); il.Emit(OpCodes.Ldarg_2);
        il.Emit(OpCodes.Call, typeof(FileResult).GetConstructor([typeof(string), typeof(string)])!);
        il.Emit(OpCodes.Ret);
        var baseOpen = typeof(FileBase).GetMethod("PlatformOpenReadAsync", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var open = type.DefineMethod(baseOpen.Name, MethodAttributes.Assembly | MethodAttributes.Virtual | MethodAttributes.HideBySig, typeof(Task<Stream>), Type.EmptyTypes);
        il = open.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Call, typeof(FileBase).GetProperty(nameof(FileBase.FullPath))!.GetMethod!);
        il.Emit(OpCodes.Call, typeof(LocalFile).GetMethod(nameof(Open))!);
        il.Emit(OpCodes.Ret);
        type.DefineMethodOverride(open, baseOpen);
        return type.CreateType();
    }
}

internal sealed class DeviceShare(Action<string> print) : IShare
{
    /// <summary>
    /// Only a SHARE line is printed and the task completes at once, whereas MAUI's Share opens the
    /// platform share sheet and waits for it.
    /// </summary>
    public Task RequestAsync(ShareTextRequest request) => Print(request.Title, request.Text ?? request.Uri);
    public Task RequestAsync(ShareFileRequest request) => Print(request.Title, request.File?.FullPath);
    public Task RequestAsync(ShareMultipleFilesRequest request) => Print(request.Title, string.Join(", ", request.Files?.Select(f => f.FullPath) ?? []));
    Task Print(string? title, string? what) { print($"SHARE {title} -> {what}"); return Task.CompletedTask; }
}

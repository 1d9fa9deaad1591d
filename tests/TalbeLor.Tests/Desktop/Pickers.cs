using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Platform.Storage;

namespace TalbeLor.Tests.Desktop;

/// <summary>
/// The system's file and folder pickers on the headless platform, answered with the paths a test
/// queued, as the user would pick them; with nothing queued the user cancels. Its items carry only
/// a path, which is all the program reads of them (TryGetLocalPath), so they also serve as files
/// dragged in from outside.
/// </summary>
internal sealed class Pickers : IStorageProviderFactory
{
    private static readonly Queue<string[]> Answers = new();

    /// <summary>Every window's pickers are these from now on: a TopLevel asks the locator's factory first.</summary>
    public static void Use()
    {
        Answers.Clear();
        var locator = typeof(AvaloniaLocator).GetProperty("CurrentMutable")!.GetValue(null)!;
        var bind = locator.GetType().GetMethod("Bind")!.MakeGenericMethod(typeof(IStorageProviderFactory)).Invoke(locator, null)!;
        bind.GetType().GetMethod("ToConstant")!.MakeGenericMethod(typeof(Pickers)).Invoke(bind, [new Pickers()]);
    }

    /// <summary>What the user picks in the next picker that opens.</summary>
    public static void Answer(params string[] paths) => Answers.Enqueue(paths);

    public static IStorageItem Item(string path) => Item<IStorageFile>(path);

    public IStorageProvider CreateProvider(TopLevel topLevel) => Item<IStorageProvider>("");

    private static T Item<T>(string path)
    {
        var item = DispatchProxy.Create<T, Proxy>();
        ((Proxy)(object)item!).Path = path;
        return item;
    }

    public class Proxy : DispatchProxy
    {
        public string Path = "";

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            string[] Next() => Answers.TryDequeue(out var paths) ? paths : [];
            return method!.Name switch
            {
                "get_Path" => new Uri(Path),
                "get_Name" => System.IO.Path.GetFileName(Path),
                "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>(Next().Select(Item<IStorageFile>).ToList()),
                "OpenFolderPickerAsync" => Task.FromResult<IReadOnlyList<IStorageFolder>>(Next().Select(Item<IStorageFolder>).ToList()),
                "SaveFilePickerAsync" => Task.FromResult(Next().Select(Item<IStorageFile>).FirstOrDefault()),
                "TryGetFolderFromPathAsync" => Task.FromResult<IStorageFolder?>(null),
                "TryGetFileFromPathAsync" => Task.FromResult<IStorageFile?>(null),
                _ when method.ReturnType == typeof(bool) => true,
                _ => null,
            };
        }
    }
}

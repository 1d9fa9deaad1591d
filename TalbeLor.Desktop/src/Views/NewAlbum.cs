using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using TalbeLor.Core.Models;
using TalbeLor.Desktop.Views;
using TalbeLor.Editor;
using TalbeLor.Rendering;
using TalbeLor.Services;
using TalbeLor.Storage;
using SkiaSharp;
using System.Net.Http;
using TalbeLor.Desktop.Texts;

namespace TalbeLor.Desktop.Views;

/// <summary>What hands a chosen project back together with the file path it belongs to.</summary>
public sealed record NewAlbum(string FilePath, AlbumProject Project);

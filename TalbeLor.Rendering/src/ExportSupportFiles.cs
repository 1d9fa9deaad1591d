/*
 * Holds small export option enums and a sink interface that opens an output stream for a file name
 * and resolves that name.
 */
using System.IO;

namespace TalbeLor.Rendering;

public enum SignatureCorner { TopLeft, TopRight, BottomLeft, BottomRight }
public enum SocialLayout { FullSpread, Carousel }
public enum ExportImageFormat { Jpeg, Png }
public interface IExportSink { Stream Create(string fileName); string ResolveName(string fileName); }

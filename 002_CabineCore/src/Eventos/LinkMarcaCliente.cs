/*
 * Plain data with no behavior of its own: Codigo, Link, Validade, VersaoAplicada, a nullable EmPe
 * and the VagasNaoEnviadas strings.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Cabine.Core.Layout;
using SkiaSharp;
using QRCoder;

namespace Cabine.Core.Eventos;

public sealed class LinkMarcaCliente
{
    public string Codigo { get; set; } = "";
    public string Link { get; set; } = "";
    public DateTime Validade { get; set; }
    public int VersaoAplicada { get; set; }
    public bool? EmPe { get; set; }
    public List<string> VagasNaoEnviadas { get; set; } = [];
}

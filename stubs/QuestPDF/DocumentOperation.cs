// Stand-in for the QuestPDF package, which no registry here serves. It holds only the members of
// QuestPDF.Fluent.DocumentOperation that EInvoiceService calls and does their work with PDFsharp.
using System.Text;
using System.Xml.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace QuestPDF.Fluent;

/// <summary>
/// Opens an existing PDF, embeds files as associated files, extends its XMP metadata and saves it.
/// </summary>
public sealed class DocumentOperation
{
    private static readonly XNamespace Rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
    private readonly PdfDocument document;
    private readonly List<XElement> descriptions = [];

    private DocumentOperation(PdfDocument document) => this.document = document;

    public static DocumentOperation LoadFile(string filePath, string? password) =>
        new(password is null ? PdfReader.Open(filePath, PdfDocumentOpenMode.Modify) : PdfReader.Open(filePath, password, PdfDocumentOpenMode.Modify));

    /// <summary>
    /// Writes the file as an EmbeddedFile stream, a Filespec with /AFRelationship that the
    /// catalogue lists in /AF, and an entry under Key in the /Names /EmbeddedFiles name tree.
    /// </summary>
    public DocumentOperation AddAttachment(DocumentAttachment attachment)
    {
        var catalog = document.Internals.Catalog;
        var names = GetOrAdd(catalog, "/Names");
        var embedded = GetOrAdd(names, "/EmbeddedFiles");
        var tree = embedded.Elements.GetArray("/Names") ?? new PdfArray(document);
        embedded.Elements["/Names"] = tree;
        var associated = catalog.Elements.GetArray("/AF") ?? new PdfArray(document);
        catalog.Elements["/AF"] = associated;
        // Replace drops an earlier entry under the same key, from the name tree and from /AF.
        for (var index = 0; attachment.Replace && index + 1 < tree.Elements.Count; index += 2)
        {
            if (tree.Elements[index] is not PdfString key || key.Value != attachment.Key) continue;
            var old = tree.Elements.GetObject(index + 1);
            for (var position = associated.Elements.Count - 1; position >= 0; position--)
                if (ReferenceEquals(associated.Elements.GetObject(position), old)) associated.Elements.RemoveAt(position);
            tree.Elements.RemoveAt(index + 1);
            tree.Elements.RemoveAt(index);
            break;
        }

        var content = File.ReadAllBytes(attachment.FilePath);
        var file = new PdfDictionary(document);
        file.Elements.SetName("/Type", "/EmbeddedFile");
        file.Elements.SetName("/Subtype", "/" + attachment.MimeType);
        var parameters = new PdfDictionary(document);
        parameters.Elements.SetInteger("/Size", content.Length);
        parameters.Elements["/CreationDate"] = new PdfDate(attachment.CreationDate);
        parameters.Elements["/ModDate"] = new PdfDate(attachment.ModificationDate);
        file.Elements["/Params"] = parameters;
        file.CreateStream(content);
        document.Internals.AddObject(file);

        var references = new PdfDictionary(document);
        references.Elements["/F"] = file.Reference;
        references.Elements["/UF"] = file.Reference;
        var specification = new PdfDictionary(document);
        specification.Elements.SetName("/Type", "/Filespec");
        specification.Elements["/F"] = new PdfString(attachment.AttachmentName);
        specification.Elements["/UF"] = new PdfString(attachment.AttachmentName, PdfStringEncoding.Unicode);
        specification.Elements["/Desc"] = new PdfString(attachment.Description, PdfStringEncoding.Unicode);
        specification.Elements.SetName("/AFRelationship", "/" + attachment.Relationship);
        specification.Elements["/EF"] = references;
        document.Internals.AddObject(specification);

        // Name trees keep their keys sorted.
        var insertAt = 0;
        while (insertAt + 1 < tree.Elements.Count && string.CompareOrdinal(((PdfString)tree.Elements[insertAt]).Value, attachment.Key) < 0) insertAt += 2;
        tree.Elements.Insert(insertAt, new PdfString(attachment.Key));
        tree.Elements.Insert(insertAt + 1, specification.Reference!);
        associated.Elements.Add(specification.Reference!);
        return this;
    }

    /// <summary>
    /// Keeps the given rdf:Description blocks for the XMP packet that Save writes.
    /// </summary>
    public DocumentOperation ExtendMetadata(string xmpMetadata)
    {
        descriptions.AddRange(XElement.Parse($"<rdf:RDF xmlns:rdf=\"{Rdf}\">{xmpMetadata}</rdf:RDF>").Elements());
        return this;
    }

    /// <summary>
    /// PDFsharp 6.2.4 writes a fresh XMP packet into /Metadata on every save. The kept blocks are
    /// therefore merged into that packet afterwards, and the result is appended as an incremental
    /// update that replaces the metadata object.
    /// </summary>
    public void Save(string filePath)
    {
        using var output = new MemoryStream();
        document.Save(output, false);
        if (descriptions.Count > 0)
        {
            var metadata = document.Internals.Catalog.Elements.GetReference("/Metadata")!;
            var packet = XDocument.Parse(Encoding.UTF8.GetString(((PdfDictionary)metadata.Value).Stream!.UnfilteredValue), LoadOptions.PreserveWhitespace);
            packet.Descendants(Rdf + "RDF").First().Add(descriptions);
            var xmp = Encoding.UTF8.GetBytes(packet.ToString(SaveOptions.DisableFormatting));
            var pdf = Encoding.Latin1.GetString(output.ToArray());
            var startxref = pdf.LastIndexOf("startxref", StringComparison.Ordinal);
            var trailer = pdf[(pdf.LastIndexOf("trailer", StringComparison.Ordinal) + 7)..pdf.LastIndexOf(">>", startxref, StringComparison.Ordinal)].Trim();
            var previous = pdf[(startxref + 9)..].Replace("%%EOF", "").Trim();
            output.Seek(0, SeekOrigin.End);
            var offset = output.Length + 1;
            output.Write(Encoding.Latin1.GetBytes($"\n{metadata.ObjectNumber} 0 obj\n<</Type/Metadata/Subtype/XML/Length {xmp.Length}>>\nstream\n"));
            output.Write(xmp);
            output.Write(Encoding.Latin1.GetBytes("\nendstream\nendobj\n"));
            var xref = output.Length;
            output.Write(Encoding.Latin1.GetBytes($"xref\n0 1\n0000000000 65535 f \n{metadata.ObjectNumber} 1\n{offset:D10} 00000 n \ntrailer\n{trailer}/Prev {previous}>>\nstartxref\n{xref}\n%%EOF\n"));
        }
        File.WriteAllBytes(filePath, output.ToArray());
    }

    private PdfDictionary GetOrAdd(PdfDictionary parent, string key)
    {
        var child = parent.Elements.GetDictionary(key);
        if (child is null) parent.Elements[key] = child = new PdfDictionary(document);
        return child;
    }

    public sealed class DocumentAttachment
    {
        public string Key { get; set; } = "";
        public string FilePath { get; set; } = "";
        public string AttachmentName { get; set; } = "";
        public string MimeType { get; set; } = "";
        public string Description { get; set; } = "";
        public DocumentAttachmentRelationship Relationship { get; set; } = DocumentAttachmentRelationship.Unspecified;
        public DateTime CreationDate { get; set; } = DateTime.Now;
        public DateTime ModificationDate { get; set; } = DateTime.Now;
        public bool Replace { get; set; }
    }

    /// <summary>
    /// The /AFRelationship values in use (PDF 2.0 / PDF/A-3); the member name is written as the name.
    /// </summary>
    public enum DocumentAttachmentRelationship
    {
        Alternative,
        Unspecified
    }
}

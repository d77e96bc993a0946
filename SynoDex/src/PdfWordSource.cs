/*
 * Checks a PDF before it goes to a Word-based conversion, and checks the resulting DOCX
 * afterwards. Load buffers the whole file and rejects protected, unreadable or empty documents. It
 * then counts pages whose content draws non-blank strings, following form XObjects, and counts
 * pages whose inspection throws as unknown. Those counts drive CanConvert and the user notice.
 * ConvertAsync refuses to run when CanConvert is false and otherwise passes on the buffered bytes.
 * ValidateOutput then requires at least one non-blank text run in the produced document.
 */
namespace SynoDex;
using PdfSharp.Pdf.Content; using PdfSharp.Pdf.Content.Objects; using PdfSharp.Pdf.IO; using PdfSharp.Pdf.Security; using PdfSharp.Pdf; using System.Xml.Linq; using System.IO.Compression; using System.IO; using System.Xml; using System.Linq; using System.Collections.Generic; using System.Text;
internal sealed record PdfWordSource(string Path, byte[] Bytes, int PageCount, int TextPages, int UnknownPages, bool HasForms=false){
 internal const string Requirement="Microsoft Word is required for PDF to Word conversion in this version of AlveFen.";
 internal const string ScannedMessage="This PDF appears to contain scanned pages or outlined text. OCR support belongs in the OCR tool; this tool does not perform OCR.";
 /// <summary>
 /// Unknown pages count as a possible text layer, so a 3-page PDF with 0 text pages and 1 unknown
 /// page still converts.
 /// </summary>
 internal bool CanConvert=>TextPages>0 || UnknownPages>0;
 internal string Notice=>TextNotice+(HasForms?" Form values and signature appearances may be omitted by Word. Keep the original PDF and check every field.":"");
 /// <summary>
 /// Unknown pages take precedence over full coverage. With PageCount 4 and UnknownPages 0,
 /// TextPages 4 gives the text-layer message and TextPages 2 gives the partial-coverage message.
 /// </summary>
 string TextNotice=>CanConvert?UnknownPages>0?"Some page content could not be inspected. Word will attempt conversion; editable text is not guaranteed. No OCR is performed.":TextPages>=PageCount?"Text-layer content detected. Word will attempt editable text; fonts, tables and page layout may change.":"Some pages have no detected text layer. They may remain images or blank in Word. No OCR is performed.":ScannedMessage;
 internal void EnsureConvertible(){if(!CanConvert)throw new InvalidOperationException(ScannedMessage);}
 internal Task ConvertAsync(string output,TimeSpan? timeout=null){EnsureConvertible();return WordPdfConverter.ConvertCoreAsync(Path,Bytes,output,true,timeout);}
 /// <summary>
 /// The size limit is checked on the file length before copying. The parser and the later
 /// conversion share one byte buffer. The password callback aborts rather than prompting, and any
 /// standard security handler object counts as protected. A failure on one page only marks that
 /// page unknown. HasForms is true whenever the catalog has an /AcroForm dictionary. Only
 /// PdfReaderException is rewritten, so other exceptions propagate unchanged.
 /// </summary>
 internal static PdfWordSource Load(string path){if(!global::System.IO.Path.GetExtension(path).Equals(".pdf",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Choose a PDF file.");using FileStream input=new(path,FileMode.Open,FileAccess.Read,FileShare.Read);if(input.Length>100_000_000)throw new InvalidOperationException("Choose a PDF smaller than 100 MB.");using MemoryStream copy=new();input.CopyTo(copy);byte[] bytes=copy.ToArray();try{using MemoryStream source=new(bytes);using PdfDocument document=PdfSharp.Pdf.IO.PdfReader.Open(source,null,PdfDocumentOpenMode.Modify,args=>args.Abort=true);if(document is null||document.Internals.GetAllObjects().OfType<PdfStandardSecurityHandler>().Any())throw new InvalidOperationException("This PDF is protected. Use Protect PDF with the correct password to remove protection first.");if(document.PageCount==0)throw new InvalidOperationException("This PDF has no pages.");int text=0,unknown=0;foreach(PdfPage page in document.Pages){try{if(HasText(PdfSharp.Pdf.Content.ContentReader.ReadContent(page),AcroFormReader.Dict(AcroFormReader.Inherited(page,"/Resources")),new(),0))text++;}catch{unknown++;}}return new(global::System.IO.Path.GetFullPath(path),bytes,document.PageCount,text,unknown,AcroFormReader.Dict(document.Internals.Catalog.Elements["/AcroForm"])is not null);}catch(PdfReaderException){throw new InvalidOperationException("This PDF could not be read. It may be damaged, protected or unsupported.");}}
 /// <summary>
 /// Only the text-showing operators Tj, TJ, ' and " with a non-blank string count. For Do, the name
 /// is looked up in the current /XObject resources, and only Form XObjects are scanned. They use
 /// their own /Resources or fall back to the parent's. The visited set stops the same XObject being
 /// scanned twice, which also breaks cycles. Passing depth 20 throws, and Load then counts the page
 /// as unknown.
 /// </summary>
 internal static bool HasText(CSequence sequence,PdfDictionary? resources,HashSet<PdfDictionary> visited,int depth){if(depth>20)throw new InvalidOperationException("Content nesting limit reached.");foreach(CObject item in sequence){if(item is not COperator op)continue;if(op.Name is "Tj" or "TJ" or "'" or "\"" && HasString(op.Operands))return true;if(op.Name=="Do"&&op.Operands.Count!=0&&op.Operands[0] is CName xname){var xobjects=resources is null?null:AcroFormReader.Dict(resources.Elements["/XObject"]);var xobject=xobjects is null?null:AcroFormReader.Dict(xobjects.Elements[xname.Name]);if(xobject is not null&&AcroFormReader.Text(xobject.Elements["/Subtype"])=="Form"&&xobject.Stream is not null&&visited.Add(xobject)){if(HasText(PdfSharp.Pdf.Content.ContentReader.ReadContent(xobject.Stream.UnfilteredValue),AcroFormReader.Dict(xobject.Elements["/Resources"])??resources,visited,depth+1))return true;}}}return false;}
 /// <summary>
 /// Recurses into arrays such as the TJ operand, which mixes strings and spacing numbers. A string
 /// counts if any character is neither NUL nor whitespace.
 /// </summary>
 static bool HasString(CObject value)=>(value as CString)is{}text?text.Value.Any(c=>c!=0&&!char.IsWhiteSpace(c)):value is CSequence seq&&seq.Any(HasString);
 /// <summary>
 /// A DOCX is a zip archive, and a missing word/document.xml is treated as a failed conversion.
 /// DTDs are prohibited, no external resolver is used, and the document is capped at 25 million
 /// characters.
 /// </summary>
 internal static void ValidateOutput(string path){using var archive=ZipFile.OpenRead(path);using var input=(archive.GetEntry("word/document.xml")??throw new InvalidOperationException("Word did not produce a valid DOCX.")).Open();XmlReaderSettings settings=new()
{
    DtdProcessing = DtdProcessing.Prohibit,
    XmlResolver = null,
    MaxCharactersInDocument = 25_000_000
};
 // The root must be the WordprocessingML document element, and at least one w:t element must hold
 // non-whitespace text.
 using var reader=XmlReader.Create(input,settings);XDocument document=XDocument.Load(reader);XNamespace ns="http://schemas.openxmlformats.org/wordprocessingml/2006/main";if(document.Root?.Name!=ns+"document" || !document.Descendants(ns+"t").Any(e=>!string.IsNullOrWhiteSpace(e.Value)))throw new InvalidOperationException("Word could not recover editable text from this PDF. Scanned or graphic-only content needs OCR; no OCR was performed.");}
}

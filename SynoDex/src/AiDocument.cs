/*
 * Turns a PDF into page-tagged text chunks and ranks those chunks against a question. Load
 * extracts each page's text in content order, records pages without text, and cuts the rest into
 * chunks. Find scores each chunk by the terms it shares with the question, using Terms for both.
 */
using System.Text.RegularExpressions;
using UglyToad.PdfPig;

namespace SynoDex;
internal sealed record AiDocument(PdfPowerPointSource Source, AiChunk[] Chunks, int[] NoTextPages)
{
 internal const string NoText="This PDF does not contain searchable text. Run OCR PDF first.";
 /// <summary>
 /// Two limits are checked per page before chunking: over 50000 letters on a page throws, and so
 /// does a running total over 1000000 characters. A chunk may hold up to 1200 characters, and the
 /// cut moves back to the last space within the 250 characters before that limit. For example, at
 /// offset 0 of a 3000-character page, indices 950 to 1199 are searched. A space at 1180 gives a
 /// chunk of 1180 characters, and Trim drops that space from the start of the next chunk.
 /// </summary>
 internal static AiDocument Load(string path,CancellationToken token=default)
 {var source=PdfPowerPointSource.Load(path);var chunks=new List<AiChunk>();var empty=new List<int>();int characters=0;using(var document=PdfDocument.Open(source.Bytes)){for(int page=1;page<=source.PageCount;page++){token.ThrowIfCancellationRequested();var current=document.GetPage(page);var letters=current.Letters;if(letters.Count>50000)throw new InvalidOperationException("A page contains too much text. Split this PDF first.");string text=string.Join("\n",UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor.ContentOrderTextExtractor.GetText(current).Split('\n').Select(Normalize).Where(line=>line.Length>0));characters+=text.Length;if(characters>1000000)throw new InvalidOperationException("This document contains too much text for local AI. Split it into smaller PDFs.");if(string.IsNullOrWhiteSpace(text)){empty.Add(page);continue;}for(int offset=0;offset<text.Length;){int length=Math.Min(1200,text.Length-offset);if(offset+length<text.Length){int split=text.LastIndexOf(' ',offset+length-1,Math.Min(length,250));if(split>offset)length=split-offset;}chunks.Add(new("c"+chunks.Count,page,text.Substring(offset,length).Trim()));offset+=length;}}
 source.VerifySource();return new(source,chunks.ToArray(),empty.ToArray());}}
 internal static string Normalize(string text)=>Regex.Replace(text,@"\s+"," ").Trim();
}
internal static class AiRetrieval
{
 static readonly HashSet<string> Stop=new("what who when where how is are was were the a an in on of to for does do this document pdf please tell me about it and or s".Split(' '));
 internal static string[] Terms(string text)=>Regex.Matches(text.ToLowerInvariant(),@"[\p{L}\p{N}]+").SelectMany(m=>Regex.IsMatch(m.Value,@"[\u3400-\u9fff]")?Enumerable.Range(0,Math.Max(0,m.Value.Length-1)).Select(i=>m.Value.Substring(i,2)).Append(m.Value):new[]{m.Value}).Where(t=>t.Length>1&&!Stop.Contains(t)).Distinct().ToArray();
 internal static AiChunk[] Find(AiChunk[] chunks,string question)
 {string[] terms=Terms(question);if(terms.Length==0)return Array.Empty<AiChunk>();var tokens=chunks.Select(c=>Terms(c.Text)).ToArray();var frequencies=terms.ToDictionary(t=>t,t=>tokens.Count(words=>words.Contains(t)));
 // Each shared term adds log(1+(N+.5)/(df+.5)), so rarer terms weigh more. With 10 chunks, a term
 // found in 1 gives log 8 ≈ 2.08, while one found in all 10 gives log 2 ≈ 0.69.
 return chunks.Select((c,i)=>(c,score:terms.Sum(t=>tokens[i].Contains(t)?Math.Log(1+(chunks.Length+.5)/(frequencies[t]+.5)):0))).Where(x=>x.score>0).OrderByDescending(x=>x.score).Take(6).Select(x=>x.c).ToArray();}
}

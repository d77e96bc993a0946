using System.Net.Http;
using System.Text.Json;

namespace SynoDex;

/// <summary>
/// A text passage for the assistant, tagged with the page it came from.
/// </summary>
internal sealed record AiChunk(string Id, int Page, string Text);

/// <summary>
/// A quote the provider selected, found verbatim in the chunk it names, with that chunk's page.
/// </summary>
internal sealed record AiEvidence(string ChunkId, int Page, string Quote);

/// <summary>
/// The text shown for a request and the evidence it cites.
/// </summary>
internal sealed record AiAnswer(string Text, AiEvidence[] Sources);

/// <summary>
/// Runs the downloaded llama.cpp server on a free loopback port. It starts on the first request and
/// ends, with its process tree, when the provider is disposed.
/// </summary>
internal sealed class LocalAiProvider : IAiProvider
{
 const string Prompt="Use only the passages given. Reply with a JSON object {\"items\":[{\"id\":\"<passage id>\",\"quote\":\"<sentence copied word for word from that passage>\"}]} holding at most 5 items, each quote under 240 characters. Reply {\"items\":[]} when no passage holds the answer.";
 // Generation runs on the CPU, so a request may take minutes; a timeout ends as a cancellation.
 readonly HttpClient client=new(){Timeout=TimeSpan.FromMinutes(5)};
 System.Diagnostics.Process? server;Uri? address;
 public async Task<string> SelectAsync(string instruction,AiChunk[] chunks,CancellationToken token)
 {address??=await StartAsync(token);
  // At most 20 passages and 8,000 characters go out in one request, whatever the caller passed.
  int total=0;string passages=string.Concat(chunks.Take(20).TakeWhile(c=>(total+=c.Text.Length)<=8000).Select(c=>$"\n<passage id=\"{c.Id}\">\n{c.Text}\n</passage>"));
  var schema=new{type="object",properties=new{items=new{type="array",items=new{type="object",properties=new{id=new{type="string"},quote=new{type="string"}},required=new[]{"id","quote"}}}},required=new[]{"items"}};
  string body=JsonSerializer.Serialize(new{messages=new object[]{new{role="system",content=Prompt},new{role="user",content=instruction+"\n"+passages}},temperature=0,response_format=new{type="json_object",schema}});
  using var response=await client.PostAsync(new Uri(address,"v1/chat/completions"),new StringContent(body,System.Text.Encoding.UTF8,"application/json"),token);response.EnsureSuccessStatusCode();
  using var reply=JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));return reply.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString()??"";}
 async Task<Uri> StartAsync(CancellationToken token)
 {if(!AiModelSetup.Available)throw new InvalidOperationException("Download the local AI model first (Download AI Model…).");
  var probe=new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback,0);probe.Start();int port=((System.Net.IPEndPoint)probe.LocalEndpoint).Port;probe.Stop();
  var info=new System.Diagnostics.ProcessStartInfo(AiModelSetup.Runtime){UseShellExecute=false,CreateNoWindow=true};foreach(string argument in new[]{"-m",AiModelSetup.Model,"--host","127.0.0.1","--port",port.ToString(),"-c","8192"})info.ArgumentList.Add(argument);
  server=System.Diagnostics.Process.Start(info)!;var root=new Uri($"http://127.0.0.1:{port}/");
  // /health fails until the server listens and answers 503 while the model loads.
  while(true){if(server.HasExited)throw new InvalidOperationException("Local AI could not start. Reinstall the AI model.");try{using var health=await client.GetAsync(new Uri(root,"health"),token);if(health.IsSuccessStatusCode)return root;}catch(HttpRequestException){}await Task.Delay(250,token);}}
 public async ValueTask DisposeAsync()
 {var process=Interlocked.Exchange(ref server,null);address=null;if(process is null)return;
  try{process.Kill(true);await process.WaitForExitAsync();}catch{}finally{process.Dispose();}}
}

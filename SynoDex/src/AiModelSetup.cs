/*
 * Downloads, checks and installs a llama.cpp server runtime and a Qwen2.5 GGUF model under the
 * user's local application data. InstallAsync first checks the process architecture and free disk
 * space. It then downloads both files into a uniquely named staging folder through Download,
 * extracts the server, saves both license texts, and copies everything into Root. installed.txt is
 * written last, so Available becomes true only after the copies finish. The staging folder is
 * deleted in a finally block whether setup succeeds or fails.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace SynoDex;
internal static class AiModelSetup
{
 internal static string Root=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SynoDex","AI","qwen-1.5b-b10809");
 internal static string Model=>Path.Combine(Root,"model.gguf");
 internal static string Runtime=>Path.Combine(Root,"runtime","llama-server.exe");
 internal static bool Available=>File.Exists(Model)&&File.Exists(Runtime)&&File.Exists(Path.Combine(Root,"installed.txt"));
 /// <summary>
 /// Download compares these hashes against Convert.ToHexString output without regard to case.
 /// </summary>
 internal const string RuntimeVersion="b10809",ModelVersion="91cad51170dc346986eccefdc2dd33a9da36ead9",ModelHash="6a1a2eb6d15622bf3c96857206351ba97e1af16c30d7a74ee38970e434e9407e",RuntimeHash="9df3158ed228a641a4b127942d7f459f24c9e13f04682659d05c00c80099b6b5";
 internal static async Task InstallAsync(IProgress<string> progress,CancellationToken token)
 {if(!Environment.Is64BitProcess||RuntimeInformation.ProcessArchitecture!=Architecture.X64)throw new InvalidOperationException("This local AI package requires 64-bit Windows on an Intel or AMD CPU.");
  // Free space is measured on the drive that holds Root, where the staging folder is also created.
  Directory.CreateDirectory(Root);if(new DriveInfo(Path.GetPathRoot(Root)!).AvailableFreeSpace<2_500_000_000L)throw new InvalidOperationException("Local AI setup needs at least 2.5 GB of free disk space.");
  // The client never times out on its own; only the token can stop a long model download.
  using var client=new HttpClient{Timeout=Timeout.InfiniteTimeSpan};string stage=Path.Combine(Root,"setup-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(stage);try{
   string zip=Path.Combine(stage,"runtime.zip"),model=Path.Combine(stage,"model.gguf");
   await Download(client,"https://github.com/ggml-org/llama.cpp/releases/download/b10809/llama-b10809-bin-win-cpu-x64.zip",zip,18_407_457,RuntimeHash,progress,token);
   await Download(client,"https://huggingface.co/Qwen/Qwen2.5-1.5B-Instruct-GGUF/resolve/91cad51170dc346986eccefdc2dd33a9da36ead9/qwen2.5-1.5b-instruct-q4_k_m.gguf",model,1_117_320_736,ModelHash,progress,token);
   // Single throws if the archive holds no llama-server.exe or more than one. Everything in the
   // folder containing it is copied, with subfolders kept.
   string extract=Path.Combine(stage,"runtime");ZipFile.ExtractToDirectory(zip,extract);string server=Directory.GetFiles(extract,"llama-server.exe",SearchOption.AllDirectories).Single(),serverFolder=Path.GetDirectoryName(server)!;
   var modelLicense=await client.GetStringAsync("https://huggingface.co/Qwen/Qwen2.5-1.5B-Instruct-GGUF/raw/91cad51170dc346986eccefdc2dd33a9da36ead9/LICENSE",token);await File.WriteAllTextAsync(Path.Combine(stage,"MODEL-LICENSE.txt"),modelLicense,token);
   var runtimeLicense=await client.GetStringAsync("https://raw.githubusercontent.com/ggml-org/llama.cpp/b10809/LICENSE",token);await File.WriteAllTextAsync(Path.Combine(stage,"RUNTIME-LICENSE.txt"),runtimeLicense,token);
   // This last cancellation check comes before anything in Root is overwritten. After it, existing
   // runtime files, the model and the licenses are replaced in place.
   token.ThrowIfCancellationRequested();Directory.CreateDirectory(Path.Combine(Root,"runtime"));foreach(string file in Directory.GetFiles(serverFolder,"*",SearchOption.AllDirectories)){string target=Path.Combine(Root,"runtime",Path.GetRelativePath(serverFolder,file));Directory.CreateDirectory(Path.GetDirectoryName(target)!);File.Copy(file,target,true);}File.Move(model,Model,true);File.Copy(Path.Combine(stage,"MODEL-LICENSE.txt"),Path.Combine(Root,"MODEL-LICENSE.txt"),true);File.Copy(Path.Combine(stage,"RUNTIME-LICENSE.txt"),Path.Combine(Root,"RUNTIME-LICENSE.txt"),true);
   await File.WriteAllTextAsync(Path.Combine(Root,"installed.txt"),"Qwen2.5-1.5B-Instruct Q4_K_M "+ModelVersion+"\nllama.cpp "+RuntimeVersion,token);progress.Report("Local AI is ready. No internet connection is needed to ask this PDF.");
  }finally{if(Directory.Exists(stage))Directory.Delete(stage,true);}
 }
 /// <summary>
 /// Reading fails as soon as the byte count passes expectedSize, so an oversized response is never
 /// fully written. Progress is reported only when the whole percentage changes, giving at most 101
 /// messages per file. A short response is caught after the loop by the exact-size check.
 /// </summary>
 static async Task Download(HttpClient client,string url,string path,long expectedSize,string hash,IProgress<string> progress,CancellationToken token)
 {using var response=await client.GetAsync(url,HttpCompletionOption.ResponseHeadersRead,token);response.EnsureSuccessStatusCode();using var input=await response.Content.ReadAsStreamAsync(token);using(var output=File.Create(path)){byte[] buffer=new byte[128*1024];long total=0;int previous=-1;while(true){int read=await input.ReadAsync(buffer,token);if(read==0)break;total+=read;if(total>expectedSize)throw new InvalidOperationException("AI download has an unexpected size.");await output.WriteAsync(buffer.AsMemory(0,read),token);int percent=(int)(100*total/expectedSize);if(percent!=previous){progress.Report($"Downloading {Path.GetFileName(path)}: {percent}% ({total/1_000_000} / {expectedSize/1_000_000} MB)");previous=percent;}}if(total!=expectedSize)throw new InvalidOperationException("AI download was incomplete. Please retry.");}
  // The hash is computed from the saved file after its writer is closed, which is why the using
  // block ends first. A file that fails here stays in staging until the finally block in
  // InstallAsync removes it.
  using var saved=File.OpenRead(path);if(!Convert.ToHexString(await SHA256.HashDataAsync(saved,token)).Equals(hash,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("AI download verification failed. Please retry.");
 }
}

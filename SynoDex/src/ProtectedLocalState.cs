/*
 * Keeps one JSON-serialized state object in a file encrypted with Windows data protection for the
 * current user. Purpose-specific entropy means state written for one purpose fails to decrypt
 * under another. Writes replace the file through a temporary copy. Locked serializes callers
 * within the session by using a named mutex.
 */
namespace SynoDex;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
internal sealed class ProtectedLocalState(string path,string purpose){
 private readonly byte[] entropy=Encoding.UTF8.GetBytes("SynoDex.R2."+purpose);
 /// <summary>
 /// A missing file yields default(T). Files over 64 KiB are rejected before decryption, and a
 /// stored JSON null throws.
 /// </summary>
 internal T Read<T>(){if(!File.Exists(path))return default!;if(new FileInfo(path).Length>65536)throw new InvalidDataException("Local state is too large.");return JsonSerializer.Deserialize<T>(ProtectedData.Unprotect(File.ReadAllBytes(path),entropy,DataProtectionScope.CurrentUser))??throw new InvalidDataException("Invalid local state.");}
 /// <summary>
 /// The temp name is unique and created with CreateNew, then flushed to disk before it overwrites
 /// the target. The finally block deletes the temp file if the move failed.
 /// </summary>
 internal void Write<T>(T state){Directory.CreateDirectory(Path.GetDirectoryName(path)!);byte[] cipher=ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(state),entropy,DataProtectionScope.CurrentUser);string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{using(FileStream file=new(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){file.Write(cipher);file.Flush(true);}File.Move(temp,path,true);}finally{if(File.Exists(temp))File.Delete(temp);}}
 /// <summary>
 /// The mutex name hashes the upper-cased full path, so differently cased spellings of one path
 /// share a lock. An abandoned mutex counts as acquired, and a wait over two seconds throws
 /// IOException.
 /// </summary>
 internal T Locked<T>(Func<T> action){string mutexName="Local\\SynoDex-R2-"+Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant())));using Mutex mutex=new(false,mutexName);bool acquired=false;try{try{acquired=mutex.WaitOne(TimeSpan.FromSeconds(2));}catch(AbandonedMutexException){acquired=true;}if(!acquired)throw new IOException("Local state is busy.");return action();}finally{if(acquired)mutex.ReleaseMutex();}}
 internal static bool IsStorageError(Exception ex)=>ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException or InvalidDataException or ArgumentException;
}

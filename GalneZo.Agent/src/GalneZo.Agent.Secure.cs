/*
 * Keeps an encrypted JSON state file for the agent and checks that the GalneZoVPN Windows service
 * is this install's own executable. ProtectedStore decrypts state.bin once at construction with
 * machine-scope DPAPI, using entropy tied to the owner.sid file. Read hands out deep copies, and
 * Update persists a mutated copy before swapping it in, all under one lock. ServiceIdentity
 * queries the service control manager to check the service's command line and account, to match a
 * pipe client's Pid, or to stop the service and wait for its process to exit.
 */
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using GalneZo.Core;
namespace GalneZo.Agent;
/// <summary>
/// Every access to state goes through gate, and state is replaced only after the encrypted file has
/// been written, so readers never see unsaved changes.
/// </summary>
public sealed class ProtectedStore{readonly string path;readonly object gate=new();readonly byte[] entropy;JsonObject state;
/// <summary>
/// The data directory must already exist and must not be a reparse point. A file over 1 MiB is
/// refused before decryption. A missing file or a JSON null gives an empty object. The decrypted
/// bytes are zeroed even when parsing throws.
/// </summary>
public ProtectedStore(){if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException();path=Path.Combine(DataRoot,"state.bin");entropy=Encoding.UTF8.GetBytes("GalneZo.Windows|"+OwnerSid);if(!Directory.Exists(DataRoot))throw new ClientFailure("installation_required");if((new DirectoryInfo(DataRoot).Attributes&FileAttributes.ReparsePoint)!=0)throw new ClientFailure("unsafe_storage");state=new();if(File.Exists(path)){var stored=File.ReadAllBytes(path);if(stored.Length>1048576)throw new ClientFailure("storage_unavailable");var plain=ProtectedData.Unprotect(stored,entropy,DataProtectionScope.LocalMachine);try{state=JsonNode.Parse(plain)?.AsObject()??new JsonObject();}finally{CryptographicOperations.ZeroMemory(plain);}}}
public static string Root => AppContext.BaseDirectory;
/// <summary>
/// This is read from disk on every access, and trailing whitespace is trimmed. Because the entropy
/// is built from it, changing the file makes an existing state.bin fail to decrypt.
/// </summary>
public static string OwnerSid=>File.ReadAllText(Path.Combine(Root,"owner.sid")).Trim();
public static string DataRoot=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"GalneZo.Windows");
/// <summary>
/// The deep clone stops callers from changing the shared state without going through Update.
/// </summary>
public JsonObject Read(){lock(gate)return state.DeepClone().AsObject();}
/// <summary>
/// The action edits a copy, so if it throws or the write fails, state stays as it was. The new
/// bytes go to a randomly named temp file, which is then moved over state.bin. The finally block
/// removes the temp file if the move never happened.
/// </summary>
public void Update(Action<JsonObject> action){lock(gate){var copy=state.DeepClone().AsObject();action(copy);var plain=Encoding.UTF8.GetBytes(copy.ToJsonString());byte[] encrypted;try{encrypted=ProtectedData.Protect(plain,entropy,DataProtectionScope.LocalMachine);}finally{CryptographicOperations.ZeroMemory(plain);}var temp=path+"."+Guid.NewGuid().ToString("N");try{File.WriteAllBytes(temp,encrypted);File.Move(temp,path,true);state=copy;}finally{if(File.Exists(temp))File.Delete(temp);}}}
/// <summary>
/// An existing directory is reused only if it is not a reparse point, its product.txt matches
/// exactly with no trimming, and its owner is LocalSystem or Administrators. The new ACL turns off
/// inheritance and grants full control to only those two, passed down to children. SetAccessControl
/// is also applied to a directory that already existed, and the marker file is written last.
/// </summary>
public static void CreatePrivateDirectory(){if(Directory.Exists(DataRoot)){if((new DirectoryInfo(DataRoot).Attributes&FileAttributes.ReparsePoint)!=0||!File.Exists(Path.Combine(DataRoot,"product.txt"))||File.ReadAllText(Path.Combine(DataRoot,"product.txt"))!="GalneZo.Windows.v1")throw new ClientFailure("unsafe_storage");var owner=new DirectoryInfo(DataRoot).GetAccessControl(AccessControlSections.Owner).GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;if(owner==null||(!owner.Equals(new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null))&&!owner.Equals(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null))))throw new ClientFailure("unsafe_storage");}var owners=new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null);var security=new DirectorySecurity();security.SetAccessRuleProtection(true,false);security.SetOwner(owners);foreach(var sid in new[]{WellKnownSidType.LocalSystemSid,WellKnownSidType.BuiltinAdministratorsSid})security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid,null),FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));var di=new DirectoryInfo(DataRoot);di.Create(security);di.SetAccessControl(security);File.WriteAllText(Path.Combine(DataRoot,"product.txt"),"GalneZo.Windows.v1");}}
/// <summary>
/// Config mirrors the fixed part of the record QueryServiceConfig fills. Its string fields are
/// pointers that must be read before the buffer is freed.
/// </summary>
static class ServiceIdentity{[StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]struct Config{public uint Type,Start,Error;public nint Binary,Group;public uint Tag;public nint Dependencies,Account,Display;}
[StructLayout(LayoutKind.Sequential)]struct Status{public uint Type,State,Controls,Exit,SpecificExit,Checkpoint,Hint,Pid,Flags;}
[DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode)]static extern nint OpenSCManager(string? machine,string? database,uint access);[DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode)]static extern nint OpenService(nint manager,string name,uint access);[DllImport("advapi32.dll",SetLastError=true)]static extern bool QueryServiceStatusEx(nint service,int level,out Status status,int size,out int needed);[DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode)]static extern bool QueryServiceConfig(nint service,nint config,int size,out int needed);[DllImport("advapi32.dll")]static extern bool CloseServiceHandle(nint handle);[DllImport("kernel32.dll",SetLastError=true)]static extern Microsoft.Win32.SafeHandles.SafeProcessHandle OpenProcess(uint access,bool inherit,uint process);[DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)]static extern bool QueryFullProcessImageName(Microsoft.Win32.SafeHandles.SafeProcessHandle process,uint flags,StringBuilder path,ref int size);[DllImport("kernel32.dll",SetLastError=true)]static extern uint WaitForSingleObject(Microsoft.Win32.SafeHandles.SafeProcessHandle handle,uint milliseconds);
/// <summary>
/// The method returns without acting when the service does not exist (error 1060) or its state is
/// 1. Otherwise it opens the service's process and requires its image path to equal root plus
/// GalneZo.Agent.exe. Status is queried again after opening, so a Pid reused by another process is
/// rejected. Stopping waits up to 50 s for the Stopped status, then up to 20 s for the process
/// handle. Any wait result other than 0 throws update_files_busy.
/// </summary>
internal static void StopInstalled(string root){var manager=OpenSCManager(null,null,1);if(manager==nint.Zero)throw new ClientFailure("local_service_forbidden");try{var service=OpenService(manager,"GalneZoVPN",0x0005);if(service==nint.Zero){if(Marshal.GetLastWin32Error()==1060)return;throw new ClientFailure("local_service_forbidden");}try{VerifyConfiguration(service,root);Status observed;if(!QueryServiceStatusEx(service,0,out observed,Marshal.SizeOf<Status>(),out _))throw new ClientFailure("local_service_unavailable");if(observed.State==1)return;if(!UpdatePreparation.CanCaptureServiceProcess(observed.Type,observed.State,observed.Pid))throw new ClientFailure("update_files_busy");using var handle=OpenProcess(0x00100000|0x00001000,false,observed.Pid);if(handle.IsInvalid)throw new ClientFailure("update_files_busy");var image=new StringBuilder(32768);var size=image.Capacity;if(!QueryFullProcessImageName(handle,0,image,ref size)||!string.Equals(image.ToString(),Path.Combine(root,"GalneZo.Agent.exe"),StringComparison.OrdinalIgnoreCase))throw new ClientFailure("local_service_forbidden");Status current;if(!QueryServiceStatusEx(service,0,out current,Marshal.SizeOf<Status>(),out _)||current.Pid!=observed.Pid||!UpdatePreparation.CanCaptureServiceProcess(current.Type,current.State,current.Pid))throw new ClientFailure("update_files_busy");CiDiagnostics.Stage("service_stop_requested");using var controller=new System.ServiceProcess.ServiceController("GalneZoVPN");controller.Stop();controller.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped,TimeSpan.FromSeconds(50));CiDiagnostics.Stage("service_stop_reported");if(WaitForSingleObject(handle,20000)!=0)throw new ClientFailure("update_files_busy");CiDiagnostics.Stage("service_host_exited");}finally{CloseServiceHandle(service);}}finally{CloseServiceHandle(manager);}}
/// <summary>
/// A pipe peer is accepted only when it is the running (state 4) own-process (0x10) instance of
/// GalneZoVPN, its Pid matches the pipe's client Pid, and the service configuration points at this
/// install's executable. A Pid of 0 is always rejected.
/// </summary>
public static void Verify(uint pipePid){var manager=OpenSCManager(null,null,1);if(manager==nint.Zero)throw new ClientFailure("local_service_forbidden");try{var service=OpenService(manager,"GalneZoVPN",0x0005);if(service==nint.Zero)throw new ClientFailure("local_service_unavailable");try{Status status;if(!QueryServiceStatusEx(service,0,out status,Marshal.SizeOf<Status>(),out _)||status.Type!=0x10||status.State!=0x4||status.Pid==0||status.Pid!=pipePid)throw new ClientFailure("local_service_forbidden");VerifyConfiguration(service,ProtectedStore.Root);}finally{CloseServiceHandle(service);}}finally{CloseServiceHandle(manager);}}
/// <summary>
/// This returns false only when opening fails with error 1060. Any other open failure or a
/// configuration mismatch throws.
/// </summary>
internal static bool VerifyInstalled(string root){var manager=OpenSCManager(null,null,1);if(manager==nint.Zero)throw new ClientFailure("local_service_forbidden");try{var service=OpenService(manager,"GalneZoVPN",0x0005);if(service==nint.Zero){if(Marshal.GetLastWin32Error()==1060)return false;throw new ClientFailure("local_service_forbidden");}try{VerifyConfiguration(service,root);return true;}finally{CloseServiceHandle(service);}}finally{CloseServiceHandle(manager);}}
/// <summary>
/// The first call only learns the buffer size, which must fall between the struct size and 8192
/// bytes. For example, root C:\Apps\GalneZo\ expects "C:\Apps\GalneZo\GalneZo.Agent.exe" in quotes
/// followed by --service. The path compare ignores case, but extra arguments fail. The account must
/// equal LocalSystem exactly.
/// </summary>
static void VerifyConfiguration(nint service,string root){QueryServiceConfig(service,0,0,out var needed);if(needed<Marshal.SizeOf<Config>()||needed>8192)throw new ClientFailure("local_service_forbidden");var buffer=Marshal.AllocHGlobal(needed);try{if(!QueryServiceConfig(service,buffer,needed,out _))throw new ClientFailure("local_service_forbidden");var config=Marshal.PtrToStructure<Config>(buffer);var expected="\""+Path.Combine(root,"GalneZo.Agent.exe")+"\" --service";if(config.Type!=0x10||!string.Equals(Marshal.PtrToStringUni(config.Binary),expected,StringComparison.OrdinalIgnoreCase)||Marshal.PtrToStringUni(config.Account)!="LocalSystem")throw new ClientFailure("local_service_forbidden");}finally{Marshal.FreeHGlobal(buffer);}}}

/*
 * Entry point of the setup. A machine-wide named mutex, plus a lock file under Mono, admits only
 * one instance. A second instance returns 1618, showing a message only when it was started with no
 * arguments or with --update-ui. Run then dispatches to a command-line mode or opens the Setup
 * window. InteractiveLaunch starts an executable in a user's session using that session's shell
 * token, and refuses when the token is elevated.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using GameControl;

static class InteractiveLaunch{
  [DllImport("user32.dll")]
  static extern IntPtr GetShellWindow();
  [DllImport("user32.dll")]
  static extern uint GetWindowThreadProcessId(IntPtr window,out uint processId);
  [DllImport("kernel32.dll",SetLastError=true)]
  static extern SafeProcessHandle OpenProcess(uint access,bool inherit,uint processId);
  [DllImport("advapi32.dll",SetLastError=true)]
  static extern bool OpenProcessToken(SafeProcessHandle process,uint access,out SafeAccessTokenHandle token);
  [DllImport("advapi32.dll",SetLastError=true)]
  static extern bool DuplicateTokenEx(SafeAccessTokenHandle token,uint access,IntPtr attributes,int level,int type,out SafeAccessTokenHandle duplicate);
  enum TokenInformation{TokenElevation=20}
  [DllImport("advapi32.dll",SetLastError=true)]
  static extern bool GetTokenInformation(SafeAccessTokenHandle token,int informationClass,out int value,int size,out int needed);
  [DllImport("userenv.dll",SetLastError=true)]
  static extern bool CreateEnvironmentBlock(out IntPtr environment,SafeAccessTokenHandle token,bool inherit);
  [DllImport("userenv.dll")]
  static extern bool DestroyEnvironmentBlock(IntPtr environment);
  [DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode)]
  static extern bool CreateProcessAsUserW(SafeAccessTokenHandle token,string? app,
    System.Text.StringBuilder command,IntPtr attrs,IntPtr threadAttrs,bool inherit,
      int flags,IntPtr env,string? dir,ref Startup startup,out ProcessInfo process);
  [DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode)]
  static extern bool CreateProcessWithTokenW(SafeAccessTokenHandle token,
    int logonFlags,string? app,System.Text.StringBuilder command,int flags,
    IntPtr env,string? dir,ref Startup startup,out ProcessInfo process);
  [DllImport("kernel32.dll")]
  static extern bool CloseHandle(IntPtr handle);
  [StructLayout(LayoutKind.Sequential)]
  struct ProcessInfo{public IntPtr process,thread;public uint processId,threadId;}
  [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
  struct Startup{public int cb;public string? reserved,desktop;public string? title;
   public int x,y,xSize,ySize,xCountChars,yCountChars,fillAttribute,flags;
   public short showWindow,reservedSize;public IntPtr reservedBytes,stdin,stdout,stderr;}
  internal static bool Start(string executable){
   // The shell window's owning process stands for the current desktop user; with no shell window
   // there is nobody to launch for.
   try{var window=GetShellWindow();if(window==IntPtr.Zero)return false;
    GetWindowThreadProcessId(window,out var shellPid);return StartForShell(executable,(int)shellPid);}
   catch(Win32Exception){return false;}}
  /// <summary>
  /// With systemUpdate, this process must run as SYSTEM and the target must be explorer.exe from
  /// the Windows folder in a non-zero session. Otherwise the shell must share this process's
  /// session.
  /// </summary>
  internal static bool StartForShell(string executable,int shellPid,bool systemUpdate=false){try{
   using var shell=Process.GetProcessById(shellPid);
   if(systemUpdate){
    using var current=WindowsIdentity.GetCurrent();
    if(!current.IsSystem||shell.SessionId==0||!string.Equals(
     shell.MainModule?.FileName,Path.Combine(Environment.GetFolderPath(
      Environment.SpecialFolder.Windows),"explorer.exe"),
          StringComparison.OrdinalIgnoreCase))return false;
   }else if(shell.SessionId!=Process.GetCurrentProcess().SessionId)return false;
   using var handle=OpenProcess(0x1000,false,(uint)shellPid);
   // Failure to open the process or its token returns false rather than throwing.
   if(handle.IsInvalid||!OpenProcessToken(handle,0xa,out var token))return false;
   using(token){if(!DuplicateTokenEx(token,0x02000000,IntPtr.Zero,2,1,out var primary))return false;
    using(primary){
    // A failed query or an elevated token returns false, so the program is never started with an
    // elevated shell token.
    if(!GetTokenInformation(primary,(int)TokenInformation.TokenElevation,
     out var elevated,4,out _)||elevated!=0)return false;
    // The environment block is built from the user's token without this process's variables, and
    // the finally destroys it once creation has been attempted.
    if(!CreateEnvironmentBlock(out var environment,primary,false))return false;
    // The interactive window station's default desktop makes the window appear on the user's
    // screen.
    try{var info=new Startup{cb=Marshal.SizeOf<Startup>(),desktop="winsta0\\default"};
     // The path is quoted; an interactive launch adds --show, and a system update passes no
     // argument.
     var command=new System.Text.StringBuilder("\""+executable+(systemUpdate?"\"":"\" --show"));
     bool created=systemUpdate
      ?CreateProcessAsUserW(primary,executable,command,IntPtr.Zero,IntPtr.Zero,false,
       0x00000400,environment,Path.GetDirectoryName(executable),ref info,out var process)
      :CreateProcessWithTokenW(primary,0,executable,command,0x00000400,environment,
       Path.GetDirectoryName(executable),ref info,out process);
     // Only success matters, so the new process and thread handles are closed at once.
     if(!created)return false;CloseHandle(process.thread);CloseHandle(process.process);return true;
    }finally{DestroyEnvironmentBlock(environment);}}}}
   catch(Exception ex)when(ex is Win32Exception||ex is InvalidOperationException||ex is ArgumentException){return false;}}
  /// <summary>
  /// Each explorer is tried in turn; a failure returns false and is ignored, so one session failing
  /// doesn't stop the others.
  /// </summary>
  internal static void StartForLoggedOnUsers(string executable){
   foreach(var explorer in Process.GetProcessesByName("explorer"))
    using(explorer)StartForShell(executable,explorer.Id,true);}}

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        using var mutex = new Mutex(false, "Global\\Belvobex.Setup");
        bool owned=false;
        try
        {
            // WaitOne(0) takes the mutex only if it is free. An abandoned mutex, left by a process
            // that ended while holding it, is now owned by this thread.
            try{owned=mutex.WaitOne(0);}
            catch(AbandonedMutexException){owned=true;}
            if(!owned||!MachineLock())
            {
             if(args.Length==0||args.Contains("--update-ui"))
              MessageBox.Show(
               "Belvobex Setup is already open. Finish or close that window before starting another update.",
               "Belvobex");
             return 1618;
            }
            return Run(args);
        }
        finally{if(owned)mutex.ReleaseMutex();}
    }

    static FileStream? machineLock;
    // Mono shares a named mutex only within one process, so there a lock on a file, held while
    // this process lives, keeps a second setup out too.
    static bool MachineLock(){
     if(Type.GetType("Mono.Runtime") is null)return true;
     // Lock(0,0) locks a zero-length range at offset 0. A second process taking the same lock gets
     // an IOException, which is read as another setup running.
     try{machineLock=new FileStream(Path.Combine(Path.GetTempPath(),"Belvobex.Setup.lock"),FileMode.OpenOrCreate);machineLock.Lock(0,0);return true;}
     catch(IOException){return false;}}

    static int Run(string[] args)
    {
        // Each command-line mode needs an exact argument count; anything else falls through to the
        // window.
        // The setup's own file is its assembly's: under Mono Environment.ProcessPath names mono.
        if(args.Length==1&&args[0]=="--install-bundled")try{
         // A missing bundle, null from Read, becomes an error, so the exit code is 1 and the
         // message goes to standard error.
         Setup.InstallJson(InstallerBundle.Read(typeof(Program).Assembly.Location)??throw new InvalidDataException("Missing connection."));
         return 0;}
        catch(Exception e){Console.Error.WriteLine(e.Message);return 1;}
        if(args.Length==1&&args[0]=="--upgrade")
        try{Setup.UpgradeExisting(false);return 0;}
        catch(Exception e){Console.Error.WriteLine(e.Message);return 1;}
        // Differs from --upgrade only in the flag passed to UpgradeExisting and in the error text,
        // which here adds the exception type.
        if(args.Length==1&&args[0]=="--auto-upgrade")
        try{Setup.UpgradeExisting(true);return 0;}
        catch(Exception e){Console.Error.WriteLine(e.GetType().Name+": "+e.Message);return 1;}
        if(args.Length==2&&args[0]=="--install")try{
         Setup.Install(args[1]);
         return 0;
        }
        catch(Exception e){Console.Error.WriteLine(e.GetType().Name+": "+e.Message);return 1;}
        if(args.Length==1&&args[0]=="--uninstall")try{Setup.Uninstall();return 0;}
        catch(Exception e){Console.Error.WriteLine(e.GetType().Name+": "+e.Message);return 1;}
        // When no mode matches, including when there are no arguments, the window opens;
        // --update-ui anywhere among the arguments is passed to it.
        ApplicationConfiguration.Initialize();
        Application.Run(new Setup(args.Contains("--update-ui")));
        return 0;
    }
}

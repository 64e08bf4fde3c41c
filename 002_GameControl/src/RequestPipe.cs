/*
 * Serves time requests over a local named pipe, one client at a time. Each connection sends one
 * newline-terminated JSON TimeRequest and receives one newline-terminated reply. The pipe is then
 * disposed before the next instance is created. Valid requests go to the submit callback; anything
 * else gets "invalid".
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace GameControl;
public record TimeRequest(string App,string Option,string Reason,string? Message=null,string? TaskId=null,string? Day=null,long? Revision=null);
public static class RequestPipe {
    public const string Name="Belvobex.TimeRequests.v1";
    /// <summary>
    /// Chore requests need a GUID task, a yyyy-MM-dd day, a positive revision, done or undo, no
    /// message and an empty reason. Other requests need daily_budget or a catalog game, an option
    /// of 15/30/60/today (not today for the budget), one of four reasons, and a message of at most
    /// 300 characters.
    /// </summary>
    public static bool Valid(TimeRequest r)=>r.App=="chores"?Guid.TryParse(r.TaskId,out _)&&DateOnly.TryParseExact(r.Day,"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out _)&&r.Revision>0&&r.Option is "done"or"undo"&&r.Message==null&&r.Reason=="":(r.App=="daily_budget"||GameCatalog.Contains(r.App))&&(r.App!="daily_budget"||r.Option!="today")&&(r.Message==null||r.Message.Length<=300)&&new[]{"15","30","60","today"}.Contains(r.Option)&&new[]{"finish_round","friends","homework_done","other"}.Contains(r.Reason);
    public static async Task Serve(Func<TimeRequest,CancellationToken,Task<string>> submit,CancellationToken stop) {
        var security=new PipeSecurity();
        // Network logons are denied, SYSTEM and administrators get full control, and interactive
        // users get read/write only.
        security.AddAccessRule(new(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.NetworkSid,null),PipeAccessRights.FullControl,System.Security.AccessControl.AccessControlType.Deny));
        security.AddAccessRule(new(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid,null),PipeAccessRights.FullControl,System.Security.AccessControl.AccessControlType.Allow));
        security.AddAccessRule(new(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid,null),PipeAccessRights.FullControl,System.Security.AccessControl.AccessControlType.Allow));
        security.AddAccessRule(new(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.InteractiveSid,null),PipeAccessRights.ReadWrite,System.Security.AccessControl.AccessControlType.Allow));
        DateTimeOffset last=DateTimeOffset.MinValue;
        while(!stop.IsCancellationRequested) {
            try {
                // With one allowed instance and FirstPipeInstance, creation fails if another
                // process already holds the name; the resulting exception is caught below and
                // retried after 500 ms.
                using var pipe=NamedPipeServerStreamAcl.Create(Name,PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous|PipeOptions.FirstPipeInstance,512,512,security);
                await pipe.WaitForConnectionAsync(stop);
                using var deadline=CancellationTokenSource.CreateLinkedTokenSource(stop);
                // This one 15-second deadline covers reading, the submit call and the reply.
                deadline.CancelAfter(TimeSpan.FromSeconds(15));
                var buffer=new byte[4096];
                int count=0,read;
                // Reads one byte at a time so reading stops exactly at the newline, up to 4096
                // bytes.
                while(count<buffer.Length&&(read=await pipe.ReadAsync(buffer.AsMemory(count,1),deadline.Token))>0){count+=read;if(buffer[count-1]=='\n')break;}
                string response="invalid";
                // A request with no trailing newline, or one that fills the whole buffer, gets
                // "invalid".
                if(count>0&&count<buffer.Length&&buffer[count-1]=='\n'){
                    var request=JsonSerializer.Deserialize<TimeRequest>(buffer.AsSpan(0,count),PolicyEngine.Json);
                    if(request!=null&&Valid(request)){
                        // Requests share one 10-second rate limit, with chores exempt; the
                        // timestamp advances only when a request is actually submitted.
                        if(request.App!="chores"&&DateTimeOffset.UtcNow-last<TimeSpan.FromSeconds(10))response="wait";
                        else {last=DateTimeOffset.UtcNow;response=await submit(request,deadline.Token);}
                    }
                }
                await pipe.WriteAsync(Encoding.UTF8.GetBytes(response+"\n"),deadline.Token);
            } catch (OperationCanceledException) when(stop.IsCancellationRequested){break;}
            catch (Exception ex) when(ex is IOException or UnauthorizedAccessException or JsonException or OperationCanceledException){try{await Task.Delay(500,stop);}catch(OperationCanceledException){break;}}
        }
    }
}

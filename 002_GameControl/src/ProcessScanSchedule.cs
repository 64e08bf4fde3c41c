/*
 * Limits process scans to one every 30 seconds of uptime, and a policy change forces an immediate
 * scan.
 */
namespace GameControl;
public sealed class ProcessScanSchedule {
    public const double IntervalSeconds=30;
    double next=double.NegativeInfinity;
    public static bool NeedsFastDiscovery(string action,int? remaining,bool exhausted)=>action!=null&&action!="notify"&&(exhausted||remaining is <=30);
    public bool IsDue(double uptime,bool policyChanged=false){
        if(!policyChanged&&uptime<next)return false;
        next=uptime+IntervalSeconds;
        return true;
    }
}

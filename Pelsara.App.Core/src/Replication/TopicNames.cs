/*
 * Topic name constants; an operations topic for a credential is OperationsPrefix plus the
 * credentials id, so id "abc" gives "operations/abc".
 */
namespace Pelsara.App.Replication;

public static class TopicNames
{
    public const string SystemInfo = "system-info";
    public const string ProductState = "product-state";
    public const string ModuleState = "module-state";
    public const string OperationsPrefix = "operations/";

    public static string Operations(string credentialsId) => OperationsPrefix + credentialsId;
}

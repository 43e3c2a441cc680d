/*
 * Class with no members; unlike the records here, its instances compare by reference.
 */
namespace Pelsara.App.Messages;

public class OpenShellMessage
{


}

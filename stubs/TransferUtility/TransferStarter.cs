// Stand-in for the transfer tool that the add-in loads by name: it counts the transfers it starts.
namespace TransferUtility
{
    public class TransferStarter
    {
        public static int Runs;

        public void RunTransferCommand(bool interactive, object owner)
        {
            Runs++;
        }
    }
}

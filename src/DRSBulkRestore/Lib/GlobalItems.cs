namespace DRSBulkRestore.Lib
{
    /**************************************************************************************************/
    public static class GlobalItems
    {
        /// <summary>Set when the user cancels: Ctrl+C in the console, closing the window in the Gui.</summary>
        public static volatile bool UserCancelationRequested;
    }
}

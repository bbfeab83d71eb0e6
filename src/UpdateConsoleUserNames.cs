/*
 * Once a day, refreshes console user names through ConsoleUser.UpdateUserNames. The thread holds
 * no state of its own.
 */
using System;
using QuabeNix.Protocol;
using QuabeNix.Service;

namespace QuabeNix.ZALVOTODeploy
{
    internal class UpdateConsoleUserNames : ServiceThread
    {
        public UpdateConsoleUserNames()
            : base(TimeSpan.FromDays(1))
        {
        }

        protected override void Execute()
        {
            ConsoleUser.UpdateUserNames();
        }
    }
}

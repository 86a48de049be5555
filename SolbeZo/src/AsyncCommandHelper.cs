/*
 * Builds one async command that runs the first command and then the second, each only if it can
 * execute at that moment. The combined command is enabled only while both are, and it raises
 * CanExecuteChanged whenever either inner command raises its own.
 */
using CommunityToolkit.Diagnostics;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Reactive.Threading.Tasks;

namespace SolbeZo
{
    internal static class AsyncCommandHelper
    {
        public static IAsyncRelayCommand CommandChain(IAsyncRelayCommand first, IAsyncRelayCommand second)
        {
            Guard.IsNotNull(first);
            Guard.IsNotNull(second);

            var cmd = new AsyncRelayCommand(async () =>
            {
                if(first.CanExecute(null))
                {
                    await first.ExecuteAsync(null);
                }

                // This is checked again after the first command finishes, so a state change made
                // by the first can skip the second.
                if(second.CanExecute(null))
                {
                    await second.ExecuteAsync(null);
                }
            }, () => first.CanExecute(null) && second.CanExecute(null));

            first.CanExecuteChanged += (sender, args) =>
            {
                cmd.NotifyCanExecuteChanged();
            };
            second.CanExecuteChanged += (sender, args) =>
            {
                cmd.NotifyCanExecuteChanged();
            };

            return cmd;
        }
    }
}

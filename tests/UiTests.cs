using System;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using JalleLix.Domain;
using Xunit;

namespace Tests
{
    public class AsyncCommandTests
    {
        private class RecordingHandler : IErrorHandler
        {
            public readonly TaskCompletionSource<Exception> Handled = new TaskCompletionSource<Exception>();

            public bool HandleError(Exception error)
            {
                Handled.TrySetResult(error);
                return true;
            }

            public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
            {
            }
        }

        [Fact]
        public async Task DisabledWhileRunningAndWhilePredicateRefuses()
        {
            var release = new TaskCompletionSource<bool>();
            int runs = 0, changes = 0;
            var command = new AsyncCommand(async () => { runs++; await release.Task; });
            command.CanExecuteChanged += (sender, e) => changes++;

            Task first = command.ExecuteAsync();
            Assert.False(command.CanExecute());
            await command.ExecuteAsync();
            Assert.Equal(1, runs);

            release.SetResult(true);
            await first;
            Assert.True(((ICommand)command).CanExecute(null));
            Assert.Equal(2, changes);

            var refused = new AsyncCommand(() => { runs++; return Task.CompletedTask; }, () => false);
            await refused.ExecuteAsync();
            Assert.Equal(1, runs);
        }

        [Fact]
        public async Task ErrorsOfExecuteGoToTheHandler()
        {
            var handler = new RecordingHandler();
            var failure = new InvalidOperationException("no camera");
            ICommand command = new AsyncCommand(async () => { await Task.Yield(); throw failure; }, null, handler);

            command.Execute(null);

            Assert.Same(failure, await handler.Handled.Task);
            Assert.True(command.CanExecute(null));
        }
    }
}

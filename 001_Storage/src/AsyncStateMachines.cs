/*
 * Declares three sealed iterator types over int that share the IteratorBase<int> base and the same
 * interfaces. Each DebuggerHidden constructor stores only the given state and the creating
 * thread's managed ID, and no constructor sets the other fields. IntAsyncStateA also carries
 * Current, position, start, end and an inner source. IntAsyncStateC has Current, position and
 * source without the range. The private IntAsyncStateB has only state, result, initialThreadId and
 * argument.
 */
using System.Threading;
using Storage.CrmDataProvider.Graphics;

internal static class AsyncStateMachines
{
	internal sealed class IntAsyncStateA : IteratorBase<int>, IIterator, IEnumerableSource<int>, IIterable, IEmptyContract
	{
		private int state;

		private int result;

		private int initialThreadId;

		private int argument;

		public int Current;

		private int position;

		private int start;

		private int end;

		private IEnumerableSource<int> source;

		[System.Diagnostics.DebuggerHidden]
		public IntAsyncStateA(int state)
		{
			this.state = state;
			this.initialThreadId = Thread.CurrentThread.ManagedThreadId;
		}
	}

	private sealed class IntAsyncStateB : IteratorBase<int>, IIterator, IEnumerableSource<int>, IIterable, IEmptyContract
	{
		private int state;

		private int result;

		private int initialThreadId;

		private int argument;

		[System.Diagnostics.DebuggerHidden]
		public IntAsyncStateB(int state)
		{
			this.state = state;
			this.initialThreadId = Thread.CurrentThread.ManagedThreadId;
		}
	}

	internal sealed class IntAsyncStateC : IteratorBase<int>, IIterator, IEnumerableSource<int>, IIterable, IEmptyContract
	{
		private int state;

		private int result;

		private int initialThreadId;

		private int argument;

		public int Current;

		private int position;

		private IEnumerableSource<int> source;

		[System.Diagnostics.DebuggerHidden]
		public IntAsyncStateC(int state)
		{
			this.state = state;
			this.initialThreadId = Thread.CurrentThread.ManagedThreadId;
		}
	}
}

using System.Windows.Forms;
using LanroRen;
using Xunit;

namespace LanroRen.Tests
{
	public class JobTests
	{
		public JobTests() { TestApp.Start(); }

		[Fact]
		public void DeleteKeyRemovesSelectionAndUndoRestoresIt()
		{
			hkState a = TestApp.AddState(10, 10);
			hkDataStore.SelectSingleObject(null, a);
			TestApp.Call("OnKeyDown", new KeyEventArgs(Keys.Delete));
			Assert.Equal(0, TestApp.Root.States.RefCount);
			hkUndoSystem.Undo();
			Assert.Same(a, TestApp.Root.States.Deref(0));
		}
	}
}

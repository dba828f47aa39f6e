// Stand-in for the Rg.Plugins.Popup package: PopupNavigation, the stack of open popups.
// A pushed popup belongs to the application (Parent = Application.Current), so its alerts show
// even after it is popped. The host shows PopupStack's top page above the main page.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Services
{
	public interface IPopupNavigation
	{
		IReadOnlyList<PopupPage> PopupStack { get; }
		Task PushAsync(PopupPage page, bool animate = true);
		Task PopAsync(bool animate = true);
		Task PopAllAsync(bool animate = true);
	}

	public static class PopupNavigation
	{
		public static IPopupNavigation Instance { get; } = new PopupNavigationImpl();

		public static Task PushAsync(PopupPage page, bool animate = true)
		{
			return Instance.PushAsync(page, animate);
		}

		public static Task PopAsync(bool animate = true)
		{
			return Instance.PopAsync(animate);
		}

		public static Task PopAllAsync(bool animate = true)
		{
			return Instance.PopAllAsync(animate);
		}
	}

	class PopupNavigationImpl : IPopupNavigation
	{
		readonly List<PopupPage> stack = new List<PopupPage>();

		public IReadOnlyList<PopupPage> PopupStack
		{
			get { lock (stack) return stack.ToList(); }
		}

		public Task PushAsync(PopupPage page, bool animate = true)
		{
			page.Parent = Application.Current;
			lock (stack)
				stack.Add(page);
			page.SendAppearing();
			return Task.CompletedTask;
		}

		// Popping an empty stack does nothing.
		public Task PopAsync(bool animate = true)
		{
			PopupPage page = null;
			lock (stack)
			{
				if (stack.Count > 0)
				{
					page = stack[stack.Count - 1];
					stack.RemoveAt(stack.Count - 1);
				}
			}
			page?.SendDisappearing();
			return Task.CompletedTask;
		}

		public async Task PopAllAsync(bool animate = true)
		{
			while (PopupStack.Count > 0)
				await PopAsync(animate);
		}
	}
}

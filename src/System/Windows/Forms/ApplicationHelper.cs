/*
 * Gives components one shared Container that is created on first request and disposed when the
 * application exits. Once it has been disposed, the next request creates a new container and
 * subscribes to ApplicationExit again. The overload taking an ApplicationContext prefers its main
 * form's container.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace System.Windows.Forms
{
	public class ApplicationHelper
	{
		private static IContainer _defaultContainer;

		public static IContainer GetDefaultComponentContainer()
		{
			if (_defaultContainer == null)
			{
				_defaultContainer = new Container();
				Application.ApplicationExit += new EventHandler(OnApplicationExit);
			}
			return _defaultContainer;
		}

		private static void OnApplicationExit(object sender, EventArgs e)
		{
			Application.ApplicationExit -= new EventHandler(OnApplicationExit);
			if (_defaultContainer != null)
			{
				_defaultContainer.Dispose();
				_defaultContainer = null;
			}
		}

		public static IContainer GetDefaultComponentContainer(ApplicationContext containerOwner)
		{
			if 
			(
				(containerOwner == null) 
				|| 
				(containerOwner.MainForm == null)
				||
				(containerOwner.MainForm.Container == null)
			)
				return GetDefaultComponentContainer();
			return containerOwner.MainForm.Container;
		}
	}
}

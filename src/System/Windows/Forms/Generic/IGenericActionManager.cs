/*
 * An action manager that performs actions from key presses and can refresh.
 */
namespace System.Windows.Forms.Generic
{
	public interface IGenericActionManager
	{
		#region Methods

		bool PerformAction(Keys keys);
		void Refresh();

		#endregion Methods
	}
}

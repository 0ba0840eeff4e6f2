/*
 * View model that forwards Stop and found barcodes to optional callbacks, which do nothing when
 * unset; Destroy clears both callbacks after the base teardown, so later calls are ignored.
 */
using System;
using AldeLin.Common.ViewModelController;

namespace AldeLin.Barcode
{
	public class BarcodeViewModel : MNViewModelBase, IViewBase
	{
		public void Stop()
		{
			if (this.OnStopped != null)
			{
				this.OnStopped();
			}
		}

		public System.Action OnStopped { get; set; }

		public void CallBarcodeFound(string barcode, bool isCode128)
		{
			if (this.OnBarcodeFound == null)
			{
				return;
			}
			this.OnBarcodeFound(barcode, isCode128);
		}

		public System.Action<string, bool> OnBarcodeFound { get; set; }

		public override void Destroy()
		{
			base.Destroy();
			OnBarcodeFound = null;
			OnStopped = null;
		}
	}
}

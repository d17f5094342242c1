/*
 * A Frame subclass whose constructor and both update methods have empty bodies, so calling them
 * changes nothing.
 */
using Xamarin.Forms;

namespace SolneTec {
	public class UIHeader : Frame {
		public UIHeader() {
		}
		public void UpdateData() {
		}
		public void UpdateRxBar(long len, Color col) {
		}
	}
}

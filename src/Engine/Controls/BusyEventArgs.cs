using System;

namespace Daldatec.Engine.Controls
{
	/// <summary>
	/// Event arguments for the Busy event if the Map control is a busy state.
	/// </summary>
	public partial class BusyEventArgs
	{
		private bool isBusy;

		// ******************************************************************************************
		// Method: BusyEventArgs
		//
		// Use:    Constructor for the busy event arguments.
		//
		// Parameters:
		//    isBusy: A status if the map control is busy with new data.
		//
		// Returns: None.
		//
		public BusyEventArgs(bool isBusy)
        {
			// True while the control is busy with new data, false when it has finished.
			this.isBusy = isBusy;
        }

        // ******************************************************************************************
        // Property: IsBusy
        //
        // Use:      Access the isBusy flag.
        //
        // Returns:  The isBusy flag.
        //
	    public bool IsBusy
	    {
	        // Fixed at construction; a change of state raises a new event.
	        get { return isBusy; }
	    }		
	}
}

using System.Collections;
using FivePD.API;
using MenuAPI;

namespace ServicesFivePD
{
    // The services menu: a service picked while on duty is queued for Services to dispatch
    public class Serv : Plugin
    {
        public static ArrayList currentlyDispatched = new ArrayList(); // services asked for, in order
        public static bool enablemenu = false; // set by Services when the on-duty status is changed

        internal Serv()
        {
            Menu menu = new Menu("Services", "Call a service");
            menu.AddMenuItem(new MenuItem("Ambulance"));
            menu.OnItemSelect += (sender, item, index) =>
            {
                if (!enablemenu) return; // off duty, nothing is dispatched

                // Added before the flag is raised, since the tick handler reads the list as soon
                // as it sees callService.
                currentlyDispatched.Add(item.Text);
                Services.callService = true;
            };
            MenuController.AddMenu(menu);
        }
    }
}

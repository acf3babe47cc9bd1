/*
 * Runs calculated fields via the controller reached through the enclosing instance, discarding any
 * exception.
 */
using Project.Utils.Cad;
using System;

namespace Project.WebHost.Cad.Utils
{

    public partial class CadPlatformSpecificUtils
    {
        private sealed partial class CalculatedFieldsClosure
        {
            internal bool RunCalculatedFields()
            {
                try
                {
                    outer.v.GetController().RunCalculatedFields(999999001, -1, jRet);
                }
                catch (Exception)
                {
                }
                // True is returned whether or not the controller call threw.
                return true;
            }
        }
    }
}

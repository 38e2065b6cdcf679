/*
 * Fetches the project's multilingual graphic collection through the GraphicsProvider service,
 * yielding null when GetService returns no provider.
 */
using Siemens.Engineering;
using Siemens.Engineering.Hmi;
using Siemens.Engineering.Hmi.Globalization;

namespace App.MultiLingual
{
    internal static class GraphicsHelper
    {
        internal static MultiLingualGraphicComposition GetMultiLingualGraphics(Project project)
        {
            return project.GetService<GraphicsProvider>()?.Graphics;
        }
    }
}

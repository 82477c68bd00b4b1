using UnityEngine;

namespace EvlaLio
{
    public partial class Rack
    {
        // The fit moved so that the item hangs on the hook by its anchor point: the higher of its two
        // anchors after turning, else the middle of its top band of mesh points; unchanged without either.
        internal static Hanging.Fit Anchor(string prefab, GameObject model, Hanging.Fit fit, Vector3 hook)
        {
            Vector3 anchor;
            if (Anchors.TryGetValue(prefab, out Vector3[] points))
            {
                Vector3 first = fit.Rotation * points[0], second = fit.Rotation * points[1];
                anchor = (first.y >= second.y ? first : second) * fit.Scale;
            }
            else
            {
                Vector3[] shown = Points(prefab, model);
                if (shown == null)
                {
                    return fit;
                }

                float top = float.NegativeInfinity;
                foreach (Vector3 point in shown)
                {
                    top = Mathf.Max(top, (fit.Rotation * point).y * fit.Scale);
                }

                Vector3 sum = Vector3.zero;
                int count = 0;
                foreach (Vector3 point in shown)
                {
                    Vector3 turned = fit.Rotation * point * fit.Scale;
                    if (turned.y >= top - TopBand)
                    {
                        sum += turned;
                        count++;
                    }
                }

                anchor = sum / count;
            }

            Vector3 offset = hook - anchor - fit.Position;
            fit.Position += offset;
            fit.Low += offset;
            fit.High += offset;
            return fit;
        }
    }
}

using UnityEngine;

namespace Overtime.Features.Unpredict
{
    internal sealed partial class RoadsideModule
    {
        /// <summary>
        /// The car's frame on the ground: the middle of its measured body (or its own origin when
        /// the body could not be measured) and its flat right and forward directions. A car seen
        /// for the first time is measured first; no car showing gives false.
        /// </summary>
        private bool TryFrame(out Vector3 origin, out Vector3 right, out Vector3 forward)
        {
            origin = right = forward = Vector3.zero;
            var car = Car();
            if (car == null) return false;
            if (car.Pointer != _body) ReadBody(car);

            var frame = _bodyTransform != null ? _bodyTransform : car;
            origin = _bodyTransform != null ? _bodyTransform.TransformPoint(_meshMiddle) : car.position;
            right = Flat(frame.right);
            forward = Flat(frame.forward);
            // A car standing on its nose or its side has no flat frame to measure spots in.
            bool level = right.sqrMagnitude > 0.5f && forward.sqrMagnitude > 0.5f;
            right = right.normalized;
            forward = forward.normalized;
            return level;
        }
    }
}

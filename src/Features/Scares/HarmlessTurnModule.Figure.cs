using System.Collections.Generic;
using UnityEngine;

namespace Overtime.Features.Scares;

internal sealed partial class HarmlessTurnModule
{
    /// <summary>
    /// One being out of a group of them: the first of its children still shown, or the group
    /// itself when it has no children. The children are listed again only for another group.
    /// </summary>
    private static GameObject Figure(GameObject group)
    {
        if (group == null)
        {
            return null;
        }

        if (_figures == null || group.Pointer != _figuresOf)
        {
            _figuresOf = group.Pointer;
            _figures = new List<Transform>();
            for (var i = 0; i < group.transform.childCount; i++)
            {
                _figures.Add(group.transform.GetChild(i));
            }
        }

        if (_figures.Count == 0)
        {
            return group;
        }

        foreach (var figure in _figures)
        {
            if (figure != null && figure.gameObject.activeInHierarchy)
            {
                return figure.gameObject;
            }
        }

        return null;
    }
}

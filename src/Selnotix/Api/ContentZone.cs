/*
 * Plain data for where content rows apply: a fixed centre or a followed transform, a radius of 30
 * by default, an optional filter on characters, and the rows.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Selnotix.Api
{
    /// <summary>An area where content rows apply: a centre or a followed transform, a radius and
    /// an optional filter on the characters it affects.</summary>
    public sealed class ContentZone
    {
        public string Id;
        public string ContentId;
        public Vector3 Center;
        public Transform Follow;
        public Func<Character, bool> Only;
        public float Radius = 30f;
        public List<ContentRow> Rows = new List<ContentRow>();
    }
}

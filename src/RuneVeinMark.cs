/*
 * Declares an empty component with no fields or behaviour, so attaching it to an object is its
 * only effect.
 */
using UnityEngine;

namespace PassiveTree;

public class RuneVeinMark : MonoBehaviour { }

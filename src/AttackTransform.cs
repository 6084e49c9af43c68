/*
 * Attaches a public integer priority, editable in the inspector, to a GameObject; it has no
 * behavior of its own.
 */
using UnityEngine;

public class AttackTransform : MonoBehaviour {

	[SerializeField] public int priority;
}

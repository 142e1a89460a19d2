/*
 * Exposes a fixed string value through a public read-only instance field.
 */
using System;

public class FunkyType {
	/// <summary>
	/// Each instance gets this value at construction, and it cannot change afterward.
	/// </summary>
	public readonly String Funky = "2";
}

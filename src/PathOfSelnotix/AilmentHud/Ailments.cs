/*
 * Declares seven ailment ids and a thermal mode whose default is None.
 */
namespace PathOfSelnotix.AilmentHud
{
	public enum AilmentId { Fire, Poison, Frost, Shock, Bleed, Impale, Corrosion }

	public enum ThermalMode { None, Fire, Frost }
}

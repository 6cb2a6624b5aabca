/*
 * The instance types global.config may name; App parses them ignoring case.
 */
namespace SmartGrocer {
	public enum InstanceType { CS, HQ, SS }
}

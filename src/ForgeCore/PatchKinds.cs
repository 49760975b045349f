/*
 * Flags let kinds combine with bitwise OR; for example, Prefix|Postfix is 3.
 */
namespace ForgeCore;

[Flags]
internal enum PatchKinds {
	None = 0,
	Prefix = 1 << 0,
	Postfix = 1 << 1,
	Finalizer = 1 << 2
}

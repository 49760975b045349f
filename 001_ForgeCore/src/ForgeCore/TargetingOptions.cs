namespace ForgeCore;

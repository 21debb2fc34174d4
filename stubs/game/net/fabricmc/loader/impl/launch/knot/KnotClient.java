package net.fabricmc.loader.impl.launch.knot;

/**
 * Stand-in for the Fabric loader's client entry point, built into the loader jar that
 * stubs/server.py serves from its Fabric Maven part. It notes that it was the main class and
 * hands over to the stand-in game, the way the real loader starts Minecraft.
 */
public class KnotClient {
    public static void main(String[] args) throws Exception {
        System.setProperty("standin.main", KnotClient.class.getName());
        System.out.println("Fabric loader stand-in, game: " + System.getProperty("FabricMcEmu", "").trim());
        net.minecraft.client.main.Main.main(args);
    }
}

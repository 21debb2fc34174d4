package net.minecraft.client.main;

import java.io.File;
import java.io.FileWriter;
import java.io.IOException;
import java.util.ArrayList;
import java.util.Arrays;
import java.util.HashMap;
import java.util.List;
import java.util.Map;

/**
 * Stand-in for the Minecraft client, built into the client jar that stubs/server.py hands out.
 * It is not the game: it reports what the launcher started it with, writes logs/latest.log in
 * the game folder and then runs until it is killed.
 */
public class Main {
    public static void main(String[] args) throws Exception {
        Map<String, String> opt = new HashMap<>();
        for (int i = 0; i + 1 < args.length; i++)
            if (args[i].startsWith("--")) opt.put(args[i].substring(2), args[i + 1]);
        File game = new File(opt.getOrDefault("gameDir", "."));
        File index = new File(opt.getOrDefault("assetsDir", "assets"), "indexes/" + opt.get("assetIndex") + ".json");
        List<String> mods = new ArrayList<>();
        File[] jars = new File(game, "mods").listFiles();
        if (jars != null)
            for (File f : jars) if (f.getName().endsWith(".jar")) mods.add(f.getName());
        mods.sort(null);

        List<String> lines = new ArrayList<>();
        lines.add("Stand-in game started");
        lines.add("main class: " + System.getProperty("standin.main", Main.class.getName()));
        lines.add("player: " + opt.get("username"));
        lines.add("uuid: " + opt.get("uuid"));
        lines.add("token: " + opt.get("accessToken"));
        lines.add("user type: " + opt.get("userType"));
        lines.add("version: " + opt.get("version"));
        lines.add("game folder: " + game.getAbsolutePath());
        lines.add("asset index: " + opt.get("assetIndex") + (index.isFile() ? " (present)" : " (missing)"));
        lines.add("mods: " + String.join(", ", mods));
        lines.add("max memory: " + Runtime.getRuntime().maxMemory() / (1024 * 1024) + " MB");
        lines.add("arguments: " + Arrays.toString(args));

        File logs = new File(game, "logs");
        logs.mkdirs();
        try (FileWriter w = new FileWriter(new File(logs, "latest.log"))) {
            for (String l : lines) w.write(l + System.lineSeparator());
        } catch (IOException e) {
            System.err.println("could not write the log: " + e);
        }
        for (String l : lines) System.out.println(l);
        System.out.flush();
        while (true) Thread.sleep(60000);
    }
}

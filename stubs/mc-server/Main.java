// Stand-in for the game (Minecraft is not rebuilt): writes the arguments it got, the JVM's first,
// one a line to game-args.txt in its working folder, and exits.
package net.minecraft.client.main;

import java.lang.management.ManagementFactory;
import java.nio.file.Files;
import java.nio.file.Paths;
import java.util.ArrayList;
import java.util.Arrays;
import java.util.List;

public class Main {
    public static void main(String[] args) throws Exception {
        List<String> lines = new ArrayList<>(ManagementFactory.getRuntimeMXBean().getInputArguments());
        lines.addAll(Arrays.asList(args));
        Files.write(Paths.get("game-args.txt"), lines);
    }
}

// Stand-in for the destination's migration utility (a host program that cannot be had here),
// started by DbMigrate as "java -jar ecoDCUtility.jar Migrate <file>". It checks the file it is
// given: present, and its MD5 trailer (the last 16 bytes) matching the bytes before it. It prints
// the utility's progress lines that DbMigrate reads and exits; nothing is migrated.
import java.nio.file.Files;
import java.nio.file.Path;
import java.nio.file.Paths;
import java.security.MessageDigest;
import java.util.Arrays;

public class EcoDcUtility {
    public static void main(String[] args) throws Exception {
        if (args.length != 2 || !args[0].equals("Migrate") || !isValid(Paths.get(args[1]))) {
            System.out.println("Migrate: Invalid file.");
            System.exit(1);
        }
        System.out.println("Migrate: Stopping service...");
        System.out.println("Migrate: Migrating files...");
        System.out.println("Migrate: DB Succeeded.");
        System.out.println("Migrate: Starting service...");
        System.out.println("Migrate: Succeeded finish.");
    }

    static boolean isValid(Path file) throws Exception {
        if (!Files.isRegularFile(file)) {
            return false;
        }
        byte[] bytes = Files.readAllBytes(file);
        if (bytes.length <= 16) {
            return false;
        }
        MessageDigest md5 = MessageDigest.getInstance("MD5");
        md5.update(bytes, 0, bytes.length - 16);
        return Arrays.equals(md5.digest(), Arrays.copyOfRange(bytes, bytes.length - 16, bytes.length));
    }
}

// Stand-in for the chess website, a Spring Boot jar that this project does not hold. It serves a
// small page at http://127.0.0.1:8080/chess so that the launcher can start, probe, open and stop
// it. A taken port fails as Java does: an uncaught BindException and exit code 1.
import com.sun.net.httpserver.HttpExchange;
import com.sun.net.httpserver.HttpServer;
import java.io.IOException;
import java.io.OutputStream;
import java.net.InetSocketAddress;
import java.nio.charset.StandardCharsets;

public class ChessSite {
    private static final String ProfileOption = "--spring.profiles.active=";

    public static void main(String[] args) throws IOException {
        String profile = "default";
        for (String arg : args) {
            if (arg.startsWith(ProfileOption)) {
                profile = arg.substring(ProfileOption.length());
            }
        }

        HttpServer server = HttpServer.create(new InetSocketAddress("127.0.0.1", 8080), 0);
        server.createContext("/chess", ChessSite::page);
        server.start();
        System.out.println("Chess website stand-in started on http://127.0.0.1:8080/chess with profile " + profile);
    }

    private static void page(HttpExchange exchange) throws IOException {
        byte[] body = "<!DOCTYPE html><html><head><title>Chess</title></head><body><h1>Chess</h1><p>Stand-in page of the chess website.</p></body></html>"
                .getBytes(StandardCharsets.UTF_8);
        exchange.getResponseHeaders().set("Content-Type", "text/html; charset=utf-8");
        exchange.sendResponseHeaders(200, body.length);
        try (OutputStream out = exchange.getResponseBody()) {
            out.write(body);
        }
    }
}

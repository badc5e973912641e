/*
 * Stand-in for the LanguageTool HTTP server, used by Belsavel's tests and for
 * trying the "Custom server" setting by hand. This is NOT LanguageTool: it speaks
 * the same small slice of the /v2 API, and every match it returns is computed
 * from the text it receives by a handful of simple rules (spelling against
 * /usr/share/dict/words, repeated words, "a" vs "an", sentence start casing and
 * one picky-only style rule). Plain JDK 17, no other library.
 *
 * Start it the way the app starts the real server:
 *   java -cp languagetool-server.jar org.languagetool.server.HTTPServer --port 8081
 */
package org.languagetool.server;

import com.sun.net.httpserver.HttpExchange;
import com.sun.net.httpserver.HttpServer;

import java.io.IOException;
import java.io.OutputStream;
import java.net.InetAddress;
import java.net.InetSocketAddress;
import java.net.URLDecoder;
import java.nio.charset.StandardCharsets;
import java.nio.file.Files;
import java.nio.file.Path;
import java.util.*;
import java.util.concurrent.Executors;

public final class HTTPServer {

  private static final String[][] LANGUAGES = {
      {"English", "en", "en"}, {"English (US)", "en", "en-US"}, {"English (GB)", "en", "en-GB"},
      {"English (Australian)", "en", "en-AU"}, {"English (Canadian)", "en", "en-CA"},
      {"English (New Zealand)", "en", "en-NZ"}, {"English (South African)", "en", "en-ZA"},
      {"German (Germany)", "de", "de-DE"}, {"French", "fr", "fr"}, {"Spanish", "es", "es"}};

  public static void main(String[] args) throws IOException {
    int port = 8081;
    for (int i = 0; i + 1 < args.length; i++) {
      // The real server accepts many more options (--allow-origin, --config, ...); ignore them.
      if (args[i].equals("--port")) port = Integer.parseInt(args[++i]);
    }
    HttpServer server = HttpServer.create(new InetSocketAddress(InetAddress.getLoopbackAddress(), port), 0);
    server.createContext("/", HTTPServer::handle);
    server.setExecutor(Executors.newFixedThreadPool(4));
    server.start();
    System.out.println("Server started on port " + port + " (LanguageTool stand-in)");
  }

  private static void handle(HttpExchange ex) throws IOException {
    try (ex) {
      String path = ex.getRequestURI().getPath(), method = ex.getRequestMethod();
      if (path.equals("/v2/languages")) {
        if (!method.equals("GET")) { send(ex, 405, "text/plain", "Method not allowed"); return; }
        StringBuilder sb = new StringBuilder("[");
        for (String[] l : LANGUAGES) {
          if (sb.length() > 1) sb.append(',');
          sb.append("{\"name\":").append(q(l[0])).append(",\"code\":").append(q(l[1]))
            .append(",\"longCode\":").append(q(l[2])).append('}');
        }
        send(ex, 200, "application/json", sb.append(']').toString());
      } else if (path.equals("/v2/check")) {
        if (!method.equals("POST")) { send(ex, 405, "text/plain", "Method not allowed"); return; }
        Map<String, String> p = parseForm(new String(ex.getRequestBody().readAllBytes(), StandardCharsets.UTF_8));
        if (p.get("text") == null) { send(ex, 400, "text/plain", "Error: Missing 'text' parameter"); return; }
        send(ex, 200, "application/json", check(p));
      } else {
        send(ex, 404, "text/plain", "Not found: " + path);
      }
    } catch (RuntimeException e) {
      // Surface bugs to the caller instead of a dropped connection.
      e.printStackTrace();
      try { send(ex, 500, "text/plain", "Internal error: " + e); } catch (IOException ignored) { }
    }
  }

  private static void send(HttpExchange ex, int status, String type, String body) throws IOException {
    byte[] bytes = body.getBytes(StandardCharsets.UTF_8);
    ex.getResponseHeaders().set("Content-Type", type + "; charset=utf-8");
    ex.sendResponseHeaders(status, bytes.length);
    try (OutputStream os = ex.getResponseBody()) { os.write(bytes); }
  }

  private static Map<String, String> parseForm(String s) {
    Map<String, String> m = new HashMap<>();
    if (s == null || s.isEmpty()) return m;
    for (String pair : s.split("&")) {
      int eq = pair.indexOf('=');
      String k = eq < 0 ? pair : pair.substring(0, eq), v = eq < 0 ? "" : pair.substring(eq + 1);
      m.put(URLDecoder.decode(k, StandardCharsets.UTF_8), URLDecoder.decode(v, StandardCharsets.UTF_8));
    }
    return m;
  }

  // ---- checking ---------------------------------------------------------------------------

  private record Token(int start, int end, String text) { }
  private record Rule(String id, String issueType, String catId) { }
  private record Match(Rule rule, int offset, int length, String message, List<String> replacements) { }

  private static final Rule SPELLING = new Rule("MORFOLOGIK_RULE_EN_US", "misspelling", "TYPOS");
  private static final Rule REPEAT = new Rule("ENGLISH_WORD_REPEAT_RULE", "duplication", "MISC");
  private static final Rule A_AN = new Rule("EN_A_VS_AN", "grammar", "GRAMMAR");
  private static final Rule UPPER = new Rule("UPPERCASE_SENTENCE_START", "typographical", "CASING");
  private static final Rule VERY = new Rule("EN_VERY_WEAK", "style", "STYLE");

  private static String check(Map<String, String> p) {
    String text = p.get("text"), lang = p.getOrDefault("language", "auto");
    boolean english = lang.equals("auto") || lang.startsWith("en");
    boolean picky = "picky".equals(p.get("level"));
    Set<String> disabled = new HashSet<>();
    for (String id : p.getOrDefault("disabledRules", "").split(",")) disabled.add(id.trim());

    List<Token> tokens = tokenize(text);
    List<Match> spelling = new ArrayList<>(), others = new ArrayList<>();
    Set<String> words = english ? Dictionary.WORDS : null;
    for (int i = 0; i < tokens.size(); i++) {
      Token t = tokens.get(i);
      if (words != null && !t.text.chars().anyMatch(Character::isDigit) && !known(words, t.text))
        spelling.add(new Match(SPELLING, t.start, t.end - t.start, "Possible spelling mistake found.", suggest(words, t.text)));
      Token next = i + 1 < tokens.size() ? tokens.get(i + 1) : null;
      boolean onlySpace = next != null && next.start > t.end && text.substring(t.end, next.start).isBlank();
      if (onlySpace && t.text.equalsIgnoreCase(next.text) && Character.isLetter(t.text.charAt(0)))
        others.add(new Match(REPEAT, t.start, next.end - t.start, "Possible typo: you repeated a word.", List.of(t.text)));
      if (onlySpace && (t.text.equals("a") || t.text.equals("A")) && "aeiouAEIOU".indexOf(next.text.charAt(0)) >= 0)
        others.add(new Match(A_AN, t.start, 1, "Use \"an\" instead of \"a\" if the following word starts with a vowel sound.",
            List.of(t.text.equals("A") ? "An" : "an")));
      if (picky && t.text.equalsIgnoreCase("very"))
        others.add(new Match(VERY, t.start, t.end - t.start, "Consider a more precise word than \"very\".", List.of()));
    }
    for (int start : sentenceStarts(text)) {
      int i = start;
      // Skip opening quotes/brackets so '"hello' still counts as starting with "hello".
      while (i < text.length() && (Character.isWhitespace(text.charAt(i)) || "\"'([“‘".indexOf(text.charAt(i)) >= 0)) i++;
      if (i >= text.length() || !Character.isLowerCase(text.charAt(i))) continue;
      for (Token t : tokens) {
        if (t.start == i) {
          others.add(new Match(UPPER, t.start, t.end - t.start, "This sentence does not start with an uppercase letter.",
              List.of(Character.toUpperCase(t.text.charAt(0)) + t.text.substring(1))));
          break;
        }
      }
    }

    List<Match> matches = new ArrayList<>();
    if (!disabled.contains(SPELLING.id)) matches.addAll(spelling);
    for (Match m : others) {
      if (disabled.contains(m.rule.id)) continue;
      // A misspelled word at a sentence start is reported once, as a typo.
      boolean overlapsTypo = m.rule == UPPER && matches.stream().anyMatch(s -> s.rule == SPELLING
          && s.offset < m.offset + m.length && m.offset < s.offset + s.length);
      if (!overlapsTypo) matches.add(m);
    }
    matches.sort(Comparator.comparingInt(Match::offset).thenComparing(m -> m.rule.id));
    return toJson(matches);
  }

  /** Runs of letters/digits, with apostrophes allowed between letters (don't, cat's). */
  private static List<Token> tokenize(String text) {
    List<Token> out = new ArrayList<>();
    int i = 0, n = text.length();
    while (i < n) {
      if (!Character.isLetterOrDigit(text.charAt(i))) { i++; continue; }
      int start = i;
      while (i < n && (Character.isLetterOrDigit(text.charAt(i)) || (isApostrophe(text.charAt(i))
          && i + 1 < n && Character.isLetter(text.charAt(i + 1)) && Character.isLetter(text.charAt(i - 1))))) i++;
      out.add(new Token(start, i, text.substring(start, i)));
    }
    return out;
  }

  private static boolean isApostrophe(char c) { return c == '\'' || c == '’'; }

  /** Offsets where sentences begin: 0, and after . ! ? followed by white space. */
  private static List<Integer> sentenceStarts(String text) {
    List<Integer> starts = new ArrayList<>(List.of(0));
    for (int i = 0; i + 1 < text.length(); i++)
      if (".!?".indexOf(text.charAt(i)) >= 0 && Character.isWhitespace(text.charAt(i + 1))) starts.add(i + 1);
    return starts;
  }

  // ---- spelling ---------------------------------------------------------------------------

  /** Holder class: the word list loads on first use, once, whatever the thread. */
  private static final class Dictionary {
    static final Set<String> WORDS = load();

    private static Set<String> load() {
      Path file = Path.of("/usr/share/dict/words");
      try {
        return new HashSet<>(Files.readAllLines(file, StandardCharsets.UTF_8));
      } catch (IOException e) {
        System.err.println("Spelling disabled: cannot read " + file + " (" + e + ")");
        return null;
      }
    }
  }

  private static boolean known(Set<String> words, String token) {
    String w = token.replace('’', '\''), lower = w.toLowerCase(Locale.ROOT);
    if (words.contains(w) || words.contains(lower)) return true;
    return isAllCaps(w) && words.contains(capitalise(lower));
  }

  private static boolean isAllCaps(String w) { return w.length() > 1 && w.equals(w.toUpperCase(Locale.ROOT)); }

  private static String capitalise(String w) { return w.isEmpty() ? w : Character.toUpperCase(w.charAt(0)) + w.substring(1); }

  /**
   * Known words one edit away. Order is fixed so tests can rely on it: transpositions first
   * (the commonest typo), then deletions, insertions, substitutions; alphabetical within each.
   */
  private static List<String> suggest(Set<String> words, String token) {
    String lower = token.replace('’', '\'').toLowerCase(Locale.ROOT);
    List<TreeSet<String>> kinds = List.of(new TreeSet<>(), new TreeSet<>(), new TreeSet<>(), new TreeSet<>());
    int n = lower.length();
    for (int i = 0; i + 1 < n; i++)
      kinds.get(0).add(lower.substring(0, i) + lower.charAt(i + 1) + lower.charAt(i) + lower.substring(i + 2));
    for (int i = 0; i < n; i++) kinds.get(1).add(lower.substring(0, i) + lower.substring(i + 1));
    for (char c = 'a'; c <= 'z'; c++) {
      for (int i = 0; i <= n; i++) kinds.get(2).add(lower.substring(0, i) + c + lower.substring(i));
      for (int i = 0; i < n; i++) kinds.get(3).add(lower.substring(0, i) + c + lower.substring(i + 1));
    }
    boolean allCaps = isAllCaps(token), capitalised = Character.isUpperCase(token.charAt(0));
    Set<String> out = new LinkedHashSet<>();
    // "london" is only wrong in its casing; offer the fix first.
    if (!capitalised && words.contains(capitalise(lower))) out.add(capitalise(lower));
    for (TreeSet<String> kind : kinds) {
      for (String c : kind) {
        if (c.isEmpty() || c.equals(lower)) continue;
        // Keep the token's casing, unless the word only exists as a name or acronym.
        String upper = c.toUpperCase(Locale.ROOT);
        if (words.contains(c)) out.add(allCaps ? upper : capitalised ? capitalise(c) : c);
        else if (words.contains(capitalise(c))) out.add(allCaps ? upper : capitalise(c));
        else if (words.contains(upper)) out.add(upper);
      }
    }
    return out.stream().limit(5).toList();
  }

  // ---- JSON -------------------------------------------------------------------------------

  private static String toJson(List<Match> matches) {
    StringBuilder sb = new StringBuilder("{\"matches\":[");
    for (int k = 0; k < matches.size(); k++) {
      Match m = matches.get(k);
      if (k > 0) sb.append(',');
      sb.append("{\"message\":").append(q(m.message)).append(",\"replacements\":[");
      for (int r = 0; r < m.replacements.size(); r++)
        sb.append(r > 0 ? "," : "").append("{\"value\":").append(q(m.replacements.get(r))).append('}');
      sb.append("],\"offset\":").append(m.offset).append(",\"length\":").append(m.length)
        .append(",\"rule\":{\"id\":").append(q(m.rule.id)).append(",\"issueType\":").append(q(m.rule.issueType))
        .append(",\"category\":{\"id\":").append(q(m.rule.catId)).append("}}}");
    }
    return sb.append("]}").toString();
  }

  /** Quoted JSON string. */
  private static String q(String s) {
    StringBuilder sb = new StringBuilder(s.length() + 2).append('"');
    for (int i = 0; i < s.length(); i++) {
      char c = s.charAt(i);
      switch (c) {
        case '"' -> sb.append("\\\"");
        case '\\' -> sb.append("\\\\");
        case '\n' -> sb.append("\\n");
        case '\r' -> sb.append("\\r");
        case '\t' -> sb.append("\\t");
        default -> {
          if (c < 0x20) sb.append(String.format("\\u%04x", (int) c)); else sb.append(c);
        }
      }
    }
    return sb.append('"').toString();
  }
}

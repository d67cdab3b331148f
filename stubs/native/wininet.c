/* Stand-in for Windows' wininet.dll: InternetSetOption tells running browsers that the proxy
 * settings changed; nothing here listens for that, so the call reports success. */
int InternetSetOption(void *internet, int option, void *buffer, int length) { return 1; }

#!/usr/bin/env python3
# Substituto do servidor de atualizações do WebAccess, que não há nestas máquinas. Um servidor HTTPS
# em 127.0.0.1, com um certificado feito para ele e posto na lista de confiança do Mono (cert-sync),
# que serve o manifesto no formato que Atualizador lê (versao, urls, sha256, tamanho, notas) e o
# arquivo que ele nomeia. O arquivo é só um substituto: o instalador do Windows não roda aqui.
# Uso: python3 stubs/atualizacao/servidor.py [porta] [versão]   (padrão: 8443 e 99.0.0)
import hashlib, http.server, json, os, ssl, subprocess, sys, tempfile

porta = int(sys.argv[1]) if len(sys.argv) > 1 else 8443
versao = sys.argv[2] if len(sys.argv) > 2 else "99.0.0"
pasta = os.path.join(tempfile.gettempdir(), "webaccess-atualizacao")
os.makedirs(pasta, exist_ok=True)
os.chdir(pasta)
base = "https://localhost:%d/" % porta  # o Mono não confere certificados pelo IP

if not os.path.exists("servidor.crt"):
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "365",
                    "-keyout", "servidor.key", "-out", "servidor.crt", "-subj", "/CN=localhost",
                    "-addext", "subjectAltName=DNS:localhost"], check=True, stderr=subprocess.DEVNULL)
    subprocess.run(["cert-sync", "--user", "servidor.crt"], check=True)

instalador = "WebAccess-Setup-%s.exe" % versao
with open(instalador, "wb") as f:
    f.write(("Substituto do instalador do WebAccess %s.\n" % versao).encode() * 40000)
with open(instalador, "rb") as f:
    dados = f.read()
with open("manifesto.json", "w", encoding="utf-8") as f:
    json.dump({"versao": versao, "urls": [base + instalador], "sha256": hashlib.sha256(dados).hexdigest(),
               "tamanho": len(dados), "notas": "Versão %s, servida pelo substituto do servidor de atualizações." % versao,
               "pagina": base}, f, ensure_ascii=False)

servidor = http.server.ThreadingHTTPServer(("127.0.0.1", porta), http.server.SimpleHTTPRequestHandler)
contexto = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
contexto.load_cert_chain("servidor.crt", "servidor.key")
servidor.socket = contexto.wrap_socket(servidor.socket, server_side=True)
print("Ponha esta linha em atualizacao.txt, ao lado do WebAccess.exe:\n" + base + "manifesto.json", flush=True)
servidor.serve_forever()

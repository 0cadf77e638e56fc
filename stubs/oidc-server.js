// Stand-in for the sign-in service (OIDC provider): npm oauth2-mock-server on localhost.
// Usage: node oidc-server.js PORT [TOKEN_LIFETIME_SECONDS]
const { OAuth2Server } = require('oauth2-mock-server');

(async () => {
  const [port, lifetime] = process.argv.slice(2).map(Number);
  const server = new OAuth2Server();
  await server.issuer.keys.generate('RS256');
  if (lifetime) {
    server.service.on('beforeResponse', (response) => {
      response.body.expires_in = lifetime;
    });
  }
  await server.start(port, 'localhost');
  console.log(`OIDC provider at ${server.issuer.url}`);
})();

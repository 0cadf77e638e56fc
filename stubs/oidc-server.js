// Stand-in for the sign-in service (OIDC provider): npm oauth2-mock-server on localhost. Like a real
// provider it refuses refresh tokens that it did not issue (kept in .state/oidc-refresh-tokens);
// with OIDC_KEEP_REFRESH_TOKEN set, a refresh answers without a new refresh token.
// Usage: node oidc-server.js PORT [TOKEN_LIFETIME_SECONDS]
const fs = require('fs');
const path = require('path');
const { OAuth2Server } = require('oauth2-mock-server');

const issued = path.join(__dirname, '.state', 'oidc-refresh-tokens');

(async () => {
  const [port, lifetime] = process.argv.slice(2).map(Number);
  const server = new OAuth2Server();
  await server.issuer.keys.generate('RS256');
  server.service.on('beforeResponse', (response, request) => {
    if (request.body.grant_type === 'refresh_token') {
      const known = fs.existsSync(issued) ? fs.readFileSync(issued, 'utf8').split('\n') : [];
      if (!known.includes(request.body.refresh_token)) {
        response.statusCode = 400;
        response.body = { error: 'invalid_grant' };
        return;
      }
      if (process.env.OIDC_KEEP_REFRESH_TOKEN) {
        delete response.body.refresh_token;
      }
    }
    if (response.body.refresh_token) {
      fs.appendFileSync(issued, response.body.refresh_token + '\n');
    }
    if (lifetime) {
      response.body.expires_in = lifetime;
    }
  });
  await server.start(port, 'localhost');
  console.log(`OIDC provider at ${server.issuer.url}`);
})();
